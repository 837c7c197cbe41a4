using System.Net;
using System.Text;
using System.Text.Json;
using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;
using DriverPilot.Core.Plans;

namespace DriverPilot.Core.Reports;

public sealed class DriverReportWriter : IReportWriter
{
    public async Task WriteJsonAsync(DriverReport report, string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        await using var stream = CreateFile(path);
        await JsonSerializer.SerializeAsync(stream, report, InstallPlanJsonFile.JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteHtmlAsync(DriverReport report, string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        var html = new StringBuilder();
        var hardware = report.Hardware ?? new HardwareSnapshot();
        html.Append("<!DOCTYPE html>\n<html lang=\"zh-CN\">\n<head><meta charset=\"utf-8\"><title>驱动助手报告</title></head>\n<body>\n");
        html.Append("<h1>驱动助手报告</h1>\n<h2>硬件概要</h2>\n<ul>\n");
        AppendListItem(html, "计算机", hardware.MachineName);
        AppendListItem(html, "系统", hardware.OperatingSystem);
        AppendListItem(html, "CPU", hardware.Cpu);
        AppendListItem(html, "内存", hardware.MemoryBytes is null ? string.Empty : $"{hardware.MemoryBytes.Value / 1024d / 1024d / 1024d:0.0} GB");
        AppendListItem(html, "BIOS", hardware.Bios);
        AppendListItem(html, "主板", hardware.Mainboard);
        AppendListItem(html, "显卡", string.Join("、", hardware.Gpus));
        AppendListItem(html, "网卡", string.Join("、", hardware.NetworkAdapters));
        AppendListItem(html, "硬盘", string.Join("、", hardware.Disks));
        html.Append("</ul>\n<h2>驱动评估</h2>\n");
        AppendTable(html, ["设备", "类别", "当前驱动", "状态", "原因", "候选驱动"], report.Assessments.Select(assessment => new[]
        {
            assessment.Device.Name,
            assessment.Device.ClassName,
            assessment.CurrentDriver is null ? string.Empty : $"{assessment.CurrentDriver.Provider} {assessment.CurrentDriver.Version} {assessment.CurrentDriver.InfName}".Trim(),
            assessment.State.ToString(),
            assessment.Reason,
            assessment.Candidate is null ? string.Empty : $"{assessment.Candidate.Title} {assessment.Candidate.Version}".Trim()
        }));
        html.Append("<h2>安装计划</h2>\n");
        AppendTable(html, ["设备", "候选驱动", "来源", "匹配方式", "需要重启"], report.InstallPlan.Items.Select(item => new[]
        {
            item.Device.Name,
            $"{item.Candidate.Title} {item.Candidate.Version}".Trim(),
            item.Candidate.Source.ToString(),
            item.MatchKind.ToString(),
            item.RequiresReboot ? "是" : "否"
        }));
        html.Append("<h2>扫描提示</h2>\n<ul>\n");
        foreach (var error in report.Errors)
        {
            html.Append("<li>").Append(WebUtility.HtmlEncode(error)).Append("</li>\n");
        }

        html.Append("</ul>\n</body>\n</html>\n");
        await using var stream = CreateFile(path);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(html.ToString()), cancellationToken).ConfigureAwait(false);
    }

    private static FileStream CreateFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        return File.Create(path);
    }

    private static void AppendListItem(StringBuilder html, string label, string value)
    {
        html.Append("<li>").Append(WebUtility.HtmlEncode(label)).Append("：").Append(WebUtility.HtmlEncode(value)).Append("</li>\n");
    }

    private static void AppendTable(StringBuilder html, string[] headers, IEnumerable<string[]> rows)
    {
        html.Append("<table border=\"1\">\n<tr>");
        foreach (var header in headers)
        {
            html.Append("<th>").Append(WebUtility.HtmlEncode(header)).Append("</th>");
        }

        html.Append("</tr>\n");
        foreach (var row in rows)
        {
            html.Append("<tr>");
            foreach (var cell in row)
            {
                html.Append("<td>").Append(WebUtility.HtmlEncode(cell)).Append("</td>");
            }

            html.Append("</tr>\n");
        }

        html.Append("</table>\n");
    }
}
