/*
 * Contract for upload adapters: a configuration element, an upload call per numbered adapter that
 * returns Document entries, and disposal.
 */
using System;
using System.Collections.Generic;
using teltavio.upload.definitions.configuration;

namespace teltavio.upload.definitions
{
    public interface IUploadAdapter : IDisposable
    {
        UploadModuleElement config { get; set; }
        List<Document> UploadFiles(string sAdapterCount);
        int getMaxLengthFileFullname();
    }
}
