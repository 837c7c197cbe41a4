/*
 * Stand-in for Windows' wintrust.dll trust provider (not Microsoft's code), for runs off Windows.
 * It exports WinVerifyTrust with the WINTRUST_DATA / WINTRUST_FILE_INFO layout that
 * WinVerifyTrustFileSignatureVerifier declares. The verify action answers 0 when the file is a
 * DER PKCS#7 SignedData (the shape of a signed .cat), else TRUST_E_NOSIGNATURE; the close action answers 0.
 * It checks the shape only, not the certificate chain.
 * Build: gcc -shared -fPIC -o libwintrust.dll.so wintrust.c
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define WTD_STATEACTION_VERIFY 1u

typedef struct {
    uint32_t struct_size;
    const uint16_t *file_path;
    void *file_handle;
    void *known_subject;
} wintrust_file_info;

typedef struct {
    uint32_t struct_size;
    void *policy_callback_data;
    void *sip_client_data;
    uint32_t ui_choice;
    uint32_t revocation_checks;
    uint32_t union_choice;
    wintrust_file_info *file;
    uint32_t state_action;
    void *state_data;
    void *url_reference;
    uint32_t provider_flags;
    uint32_t ui_context;
    void *signature_settings;
} wintrust_data;

static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t used = 0;
    for (; *in && used + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        }
        if (c < 0x80) {
            out[used++] = (char)c;
        } else if (c < 0x800) {
            out[used++] = (char)(0xC0 | c >> 6);
            out[used++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[used++] = (char)(0xE0 | c >> 12);
            out[used++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[used++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[used++] = (char)(0xF0 | c >> 18);
            out[used++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[used++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[used++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[used] = '\0';
}

/* SEQUENCE { OBJECT IDENTIFIER 1.2.840.113549.1.7.2 (signedData), ... } */
static int is_der_signed_data(const char *path)
{
    static const unsigned char signed_data_oid[] = {0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x02};
    unsigned char head[16];
    FILE *file = fopen(path, "rb");
    if (!file) {
        return 0;
    }
    size_t read = fread(head, 1, sizeof head, file);
    fclose(file);
    if (read < 2 || head[0] != 0x30) {
        return 0;
    }
    size_t offset = 2;
    if (head[1] & 0x80) {
        offset += head[1] & 0x7F;
    }
    return offset + sizeof signed_data_oid <= read &&
           memcmp(head + offset, signed_data_oid, sizeof signed_data_oid) == 0;
}

uint32_t WinVerifyTrust(void *window, const void *action_id, wintrust_data *data)
{
    char path[4096];
    (void)window;
    (void)action_id;
    if (data->state_action != WTD_STATEACTION_VERIFY) {
        return 0;
    }
    if (!data->file || !data->file->file_path) {
        return TRUST_E_NOSIGNATURE;
    }
    utf16_to_utf8(data->file->file_path, path, sizeof path);
    return is_der_signed_data(path) ? 0 : TRUST_E_NOSIGNATURE;
}
