using DriverPilot.Core.Plans;
using DriverPilot.Windows.Pnp;

namespace DriverPilot.ElevatedWorker;

public static class Program
{
    private const string Usage = "用法：DriverPilot.ElevatedWorker --plan PATH [--dry-run] --log PATH --command-log PATH --backup DIR";

    public static async Task<int> Main(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var dryRun = false;
        for (var index = 0; index < args.Length; index++)
        {
            if (args[index] == "--dry-run")
            {
                dryRun = true;
                continue;
            }

            if (args[index] is not ("--plan" or "--log" or "--command-log" or "--backup") || index + 1 >= args.Length)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            values[args[index]] = args[++index];
        }

        if (values.Count != 4)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var log = new WorkerLog(values["--log"]);
        try
        {
            var plan = await InstallPlanJsonFile.ReadAsync(values["--plan"], CancellationToken.None);
            plan = dryRun ? plan with { DryRun = true } : plan;
            await log.WriteAsync("plan", $"已读取安装计划：{plan.Items.Count} 项，{(plan.DryRun ? "安装预检，不会修改系统" : "正式安装")}。");

            var installer = new ElevatedDriverInstaller(
                values["--backup"],
                log,
                new PnpUtilClient(new ProcessRunner(), new JsonLinesCommandLogger(values["--command-log"])));
            var results = await installer.InstallAsync(plan, CancellationToken.None);

            var succeeded = results.Count(result => result.Success);
            var summary = plan.DryRun
                ? $"安装预检完成：{succeeded} 项可以安装，{results.Count - succeeded} 项被拒绝，未修改系统。"
                : $"安装完成：成功 {succeeded} 项，失败 {results.Count - succeeded} 项{(results.Any(result => result.NeedsReboot) ? "，需要重启后生效" : string.Empty)}。";
            await log.WriteAsync("end", summary);
            Console.WriteLine(summary);
            return succeeded == results.Count ? 0 : 1;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"驱动安装服务执行失败：{exception.Message}");
            return 1;
        }
    }
}
