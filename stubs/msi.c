/* Stands in for Windows Installer's msi.dll: reads an MSI package's Property table through msitools' libmsi. */
#include <stdint.h>
#include <string.h>
#include <libmsi.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_FUNCTION_FAILED 1627

unsigned MsiOpenPackageW(const uint16_t *path, void **handle)
{
    gchar *caminho = g_utf16_to_utf8(path, -1, NULL, NULL, NULL);
    *handle = NULL;
    if (caminho == NULL)
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    *handle = libmsi_database_new(caminho, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    g_free(caminho);
    return (*handle == NULL) ? ERROR_INSTALL_PACKAGE_OPEN_FAILED : 0;
}

unsigned MsiGetPropertyW(void *handle, const uint16_t *name, uint16_t *buffer, int *len)
{
    LibmsiQuery *query;
    LibmsiRecord *param, *rec = NULL;
    gchar *valor = NULL;
    gunichar2 *valor16;
    glong n = 0;
    unsigned ret = 0;

    if (handle == NULL || !LIBMSI_IS_DATABASE(handle))
        return ERROR_INVALID_HANDLE;
    query = libmsi_query_new(handle, "SELECT `Value` FROM `Property` WHERE `Property` = ?", NULL);
    if (query == NULL)
        return ERROR_FUNCTION_FAILED;
    param = libmsi_record_new(1);
    valor = g_utf16_to_utf8(name, -1, NULL, NULL, NULL);
    libmsi_record_set_string(param, 1, valor);
    g_free(valor);
    valor = NULL;
    if (libmsi_query_execute(query, param, NULL))
        rec = libmsi_query_fetch(query, NULL);
    if (rec != NULL)
        valor = libmsi_record_get_string(rec, 1);
    valor16 = g_utf8_to_utf16(valor ? valor : "", -1, NULL, &n, NULL);
    if (n < *len)
    {
        memcpy(buffer, valor16, (n + 1) * sizeof(uint16_t));
    }
    else
    {
        if (*len > 0)
        {
            memcpy(buffer, valor16, (*len - 1) * sizeof(uint16_t));
            buffer[*len - 1] = 0;
        }
        ret = ERROR_MORE_DATA;
    }
    *len = (int)n;
    g_free(valor16);
    g_free(valor);
    if (rec != NULL)
        g_object_unref(rec);
    g_object_unref(param);
    libmsi_query_close(query, NULL);
    g_object_unref(query);
    return ret;
}

unsigned MsiCloseHandle(void *handle)
{
    if (handle == NULL || !G_IS_OBJECT(handle))
        return ERROR_INVALID_HANDLE;
    g_object_unref(handle);
    return 0;
}
