/*
 * Runs one upload round. Modules are read from the "uploadModules" config section, and Helpers
 * supplies an adapter for each one. UploadFilesByAdapter first probes the REST endpoint. It then
 * posts, as a multipart form, every file the adapter returns for each numbered adapter slot. The
 * upload result decides what happens to each file: on "1" it is deleted or moved under the slot's
 * success folder, and otherwise it goes under the slot's failed folder, keeping the subfolders
 * below the ready-to-upload folder. The token, endpoint, file field name and default form name
 * come from appSettings and are read again in every round.
 */
using teltavio.upload.definitions;
using teltavio.upload.definitions.configuration;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web.Script.Serialization;

namespace teltavio.upload
{
    internal static class UploadManager
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public static UploadModuleElement config { get; set; }

        /// <summary>
        /// Upload de bestanden die klaar staan voor upload.
        /// </summary>
        public static void UploadFiles()
        {
            /// Lees de configsectie en laadt vanuit de config alle modules, maak gebruik van het type eigenschap (bijv. SCP type = SCP) 
            /// om de juiste module uit de submap te kunnen starten.
            UploadModulesHandler um = ConfigurationManager.GetSection("uploadModules") as UploadModulesHandler;
            // Modules are handled one after another, in the order the collection enumerates them.
            // A failure in one module is logged and the loop goes on with the next.
            foreach (UploadModuleElement item in um.UploadModules)
            {
                logger.Trace("Kijken welke bestanden klaarstaan voor upload");

                IUploadAdapter uAdapter = null;

                try
                {
                    //Vind/laad de juiste dll en instantieer het adapter object
                    uAdapter = Helpers.GetConfiguredUploadAdapter(item);
                }
                catch (Exception ex)
                {
                    logger.ErrorException(string.Format("Fout bij het laden van adapter voor mudule {0}", item.Name), ex);
                    // An adapter that fails to load skips only its own module in this round.
                    continue;
                }

                // Upload errors are logged for this module and not rethrown, so later modules
                // still run in this round.
                try
                {
                    //Upload alle files die klaarstaan
                    UploadFilesByAdapter(uAdapter);
                }
                catch (Exception ex)
                {
                    logger.ErrorException(string.Format("Fout bij het uploaden voor module {0}", item.Name), ex);
                }
                finally
                {
                    // Disposed after all its files are handled, also when the upload failed.
                    uAdapter.Dispose();
                }
            }
        }

        /// <summary>
        /// Roep de adapter om bestanden te uploaden op basis van de configuratie.
        /// </summary>
        /// <param name="adapter">De adapter object.</param>
        private static void UploadFilesByAdapter(IUploadAdapter adapter)
        {
            if (adapter == null) throw new ArgumentNullException("adapter");

            string ret = "";
            logger.Trace("Module {0} is opgestart.", adapter.config.Name);

            //Haal variabele op uit config
            logger.Trace("Voorbereiden voor upload via REST-API.");
            string token;
            string endpoint;
            string form;
            string paramFile;

            // All modules and slots share one token, endpoint and file field name. Only the form
            // name and the extra fields differ per slot.
            token = ConfigurationManager.AppSettings.Get("token");
            endpoint = ConfigurationManager.AppSettings.Get("endpoint");
            paramFile = ConfigurationManager.AppSettings.Get("paramFile");

            //Voer standaard header parameters
            NameValueCollection nvcHeader = new NameValueCollection();
            // The same header collection is passed to the login probe and to every upload, so the
            // API key goes with each request.
            nvcHeader.Add("X-API-KEY", token);

            //Probeer in te loggen zodat we weten dat het goed gaat.
            string url = adaptUrl(endpoint);
            logger.Trace("Inloggen op " + url);
            // A failed probe ends this module's turn before the adapter is asked for files, so no
            // file is moved or deleted in this round.
            if (!HttpTryToLogin(url, nvcHeader))
            {
                return;
            }

            logger.Trace("Het is ingelogd.");

            //get combinations of IF adapter adapters
            for (int i = 1; i < 60; i++)
            {
                // Slots are numbered 1 to 59, and gaps are allowed. Any number for which
                // GeneralUtils.checkExistsConfigAdapter returns false is skipped. Slot 3, for
                // example, reads all its settings from keys starting with "uploadadapter3.".
                if (!GeneralUtils.checkExistsConfigAdapter(adapter, i))
                    continue;

                string strI = i.ToString();

                // The adapter gets the slot number as a string. Every Document it returns is
                // uploaded and then deleted or moved below.
                List<Document> files = adapter.UploadFiles(strI);

                //Haal alle extra property settings op vanuit de configuratie
                string[] extraFieldSettingNames = adapter.config.IsPartialSettingPresent("uploadadapter" + strI + ".file.");

                // The extra field setting names are collected once per slot and reused for every
                // file of that slot.
                foreach (var filesItem in files)
                {
                    //Voer standaard form velden
                    Dictionary<string, string> extraFieldsUpload = new Dictionary<string, string>();
                    // The form name is looked up per slot, for example
                    // "uploadadapter3.file.formname". When that value is empty or missing, the
                    // global "form" appSetting is used.
                    form = adapter.config.GetSetting("uploadadapter" + strI + ".file.formname");
                    if (string.IsNullOrEmpty(form))
                        form = ConfigurationManager.AppSettings.Get("form");

                    // Keys in this dictionary must be unique. Dictionary.Add throws when an extra
                    // field's name equals "form", another extra field, or a standard name added
                    // after the loop. The catch in UploadFiles then stops all remaining files of
                    // this adapter for the round.
                    extraFieldsUpload.Add("form", form);

                    //Voer extra velden toe die in de configuratie gedefineerd staan.
                    for (int j = 0; j < extraFieldSettingNames.Length; j++)
                    {
                        //Haal alleen het laatste stukje op en gebruik dat als fieldname
                        string fieldname = extraFieldSettingNames[j].Substring(extraFieldSettingNames[j].LastIndexOf('.') + 1);

                        // An extra field is sent only when its setting has a value. Its field name
                        // is the text after the last dot, so "uploadadapter3.file.category" is
                        // sent as field "category".
                        form = adapter.config.GetSetting(extraFieldSettingNames[j]);
                        if (!string.IsNullOrEmpty(form))
                            extraFieldsUpload.Add(fieldname, form);
                    }

                    //Voer standaard velden
                    extraFieldsUpload.Add("filename", filesItem.FileName);
                    // The full local path, file name included, is sent as "directory".
                    extraFieldsUpload.Add("directory", filesItem.FileFullPath);
                    // This is the product version of this executable, or "-" when it cannot be
                    // read.
                    extraFieldsUpload.Add("c2cuploadversion", getProductVersion());
                    // The last-write time is sent here as a form field, and again as the filedate
                    // attribute of the file part.
                    extraFieldsUpload.Add("DossierDateDO", getFileDate(filesItem.FileFullPath));

                    // The result is "1" on success, "2" when the server rejects the file and "3"
                    // when an exception occurred. Only "1" counts as uploaded, so both other codes
                    // send the file to the failed folder.
                    ret = HttpUploadFile(url, filesItem.FileFullPath, paramFile, nvcHeader, extraFieldsUpload);

                    string moveError;

                    if (ret.Equals("1"))
                    {
                        //Als het goed is geupload.
                        if (adapter.config.GetSetting("uploadadapter" + strI + ".fileoption.removeafterupload").Equals("1"))
                        {
                            //Verwijder het bestand na upload
                            moveError = GeneralUtils.deleteFile(filesItem.FileFullPath);
                            // deleteFile and moveFile report trouble by returning a non-empty
                            // message instead of throwing. The message is only logged, and
                            // processing continues with the next file.
                            if (moveError.Length > 0)
                            {
                                logger.Error("Fout bij het verwijderen van de file {0} na de upload : {1}", filesItem.FileFullPath, moveError);
                            }
                            else
                                logger.Trace("Bestand {0} is na de upload verwijderd.", filesItem.FileFullPath);
                        }
                        else
                        {
                            // verplaats na upload naar successupload map
                            string successpath = adapter.config.GetSetting("uploadadapter" + strI + ".filepath.successupload").TrimEnd('\\') + "\\";
                            // TrimEnd followed by one backslash turns both "C:\in" and "C:\in\"
                            // into "C:\in\", so the length used next also covers the separator.
                            string readytouploadpath = adapter.config.GetSetting("uploadadapter" + strI + ".filepath.readytoupload").TrimEnd('\\') + "\\";
                            // This keeps the part of the path below the ready-to-upload folder.
                            // With readytoupload "C:\in" and file "C:\in\a\b.pdf" it is "a\b.pdf",
                            // and a success folder "D:\ok" gives "D:\ok\a\b.pdf". The file path
                            // must start with the ready-to-upload folder for this Substring to
                            // hold.
                            string fileNameAndSubFolders = filesItem.FileFullPath.Substring(readytouploadpath.Length, filesItem.FileFullPath.Length - readytouploadpath.Length);
                            string newLocation = successpath + fileNameAndSubFolders;

                            // If the new full path is longer than the adapter's maximum, the file
                            // name is shortened so the move target fits.
                            newLocation = adaptFileFullNameLength(newLocation, adapter);

                            moveError = GeneralUtils.moveFile(filesItem.FileFullPath, newLocation);
                            if (moveError.Length > 0)
                            {
                                logger.Error("Fout bij het verplaatsen van de file {0} na de upload: {1}", filesItem.FileFullPath, moveError);
                            }
                            else
                                logger.Trace("Bestand {0} is na de upload verplaatst naar de map {1}", filesItem.FileFullPath, adapter.config.GetSetting("uploadadapter" + strI + ".filepath.successupload"));
                        }

                    }
                    else
                    {
                        // verplaats het bestand naar faildupload
                        string failpath = adapter.config.GetSetting("uploadadapter" + strI + ".filepath.faildupload").TrimEnd('\\') + "\\";
                        string readytouploadpath = adapter.config.GetSetting("uploadadapter" + strI + ".filepath.readytoupload").TrimEnd('\\') + "\\";
                        // The same relative-path rule as for successful uploads applies, with the
                        // failed folder as the new root.
                        string fileNameAndSubFolders = filesItem.FileFullPath.Substring(readytouploadpath.Length, filesItem.FileFullPath.Length - readytouploadpath.Length);
                        string newLocation = failpath + fileNameAndSubFolders;

                        newLocation = adaptFileFullNameLength(newLocation, adapter);

                        moveError = GeneralUtils.moveFile(filesItem.FileFullPath, newLocation);
                        if (moveError.Length > 0)
                        {
                            logger.Error("Fout bij het verplaatsen van de file {0} die niet is geupload: {1}", filesItem.FileFullPath, moveError);
                        }
                        else
                            logger.Trace("Bestand {0} die niet is geupload is verplaatst naar de map {1}", filesItem.FileFullPath, adapter.config.GetSetting("uploadadapter" + strI + ".filepath.faildupload"));
                    }
                }
            }
        }

        /// <summary>
        /// Probeer een verbinding met het endpoint op te zetten om te controleren of inloggen lukt.
        /// </summary>
        /// <param name="url">Adres van het endpoint (URI).</param>
        /// <param name="nvc">Name/Value Collection voor header variabelen zoals de token.</param>
        /// <returns>
        ///    true als de verbinding gelukt is, anders false.
        /// </returns>
        private static bool HttpTryToLogin(string url, NameValueCollection nvc)
        {
            bool succes = false;
            HttpWebRequest request = null;
            Stream requestStream = null;
            try
            {
                // The probe needs the same TLS 1.2 as the uploads that follow it.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // The boundary is a run of dashes plus the current tick count in hex. It only has
                // to differ from the content of the body.
                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");

                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Headers.Add(nvc);

                // Opening the request stream connects to the endpoint, so getting here means the
                // host was reachable. The body is left empty and no response is read, so only the
                // connection decides the result.
                using (requestStream = request.GetRequestStream())
                {
                    succes = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a DNS, TLS or connection error, is logged and turned into
                // false instead of propagating.
                logger.ErrorException(string.Format("Het inloggen op {0} is mislukt.", url), ex);
                logger.Error("Bestanden zijn niet geupload.");
            }
            finally
            {
                //Clean up
                requestStream = null;
                request = null;

            }

            return succes;
        }

        /// <summary>
        /// Multipart Post Request.
        /// </summary>
        /// <param name="url">Posting address (URI).</param>
        /// <param name="fileFullPath">File to be posted, with filename and path</param>
        /// <param name="paramName">Form field name of the file</param>
        /// <param name="nvc">Name/Value Collection for heading variables such as token</param>
        /// <param name="extraFieldsUpload">Extra form fields to be posted</param>
        /// <returns>
        ///    succes : 1
        ///    failure : 2
        ///    exception : 3
        /// </returns>
        public static string HttpUploadFile(string url, string fileFullPath, string paramName, NameValueCollection nvc, Dictionary<string, string> extraFieldsUpload)
        {
            // This starts as "2". Only an OK status without the credentials message sets "1", and
            // the catch sets "3".
            string uploadResult = "2";

            HttpWebRequest request = null;
            Stream requestStream = null;

            try
            {
                // Sets TLS 1.2 for the whole process before the request is created.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                byte[] formItemBytes;
                var contentType = "multipart/form-data";

                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");

                // Open Web Request
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Headers.Add(nvc);

                using (requestStream = request.GetRequestStream())
                {
                    // Each extra field becomes its own form-data part: a boundary line, a
                    // Content-Disposition header with the field name, an empty line and the value.
                    // All of it is written as UTF-8 before the file part.
                    foreach (var fieldKeyValue in extraFieldsUpload)
                    {
                        sb.AppendLine("--" + boundary);
                        sb.AppendLine(string.Format("Content-Disposition: form-data; name=\"{0}\"", fieldKeyValue.Key));
                        sb.AppendLine();
                        sb.AppendLine(fieldKeyValue.Value);
                    }

                    sb.AppendLine();

                    formItemBytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                    requestStream.Write(formItemBytes, 0, formItemBytes.Length);
                    sb.Clear();
                    sb.AppendLine("--" + boundary);
                    // The file part uses paramName, the "paramFile" appSetting, as its field name.
                    // It also carries the cleaned file name and the file date as an extra filedate
                    // attribute.
                    sb.AppendLine(string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"; filedate=\"{2}\"", paramName, fileNameCharReplacements(new FileInfo(fileFullPath).Name), getFileDate(fileFullPath)));
                    sb.AppendLine("Content-Type: " + contentType);
                    sb.AppendLine();
                    formItemBytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                    requestStream.Write(formItemBytes, 0, formItemBytes.Length);

                    // The file is copied in 4096-byte chunks, so it is never held in memory whole.
                    // A file that cannot be opened throws, and the result is "3".
                    using (FileStream fileStream = new FileStream(fileFullPath,
                                    FileMode.Open, FileAccess.Read))
                    {
                        // Write the file data directly to the Stream, rather than serializing it to a string.
                        byte[] fileStreambuffer = new byte[4096];
                        int bytesRead = 0;
                        while ((bytesRead = fileStream.Read(fileStreambuffer, 0, fileStreambuffer.Length)) != 0)
                            requestStream.Write(fileStreambuffer, 0, bytesRead);

                        fileStream.Close();
                    }

                    sb.Clear();
                    sb.AppendLine();
                    // The closing boundary ends in two extra dashes, which marks the end of the
                    // multipart body.
                    sb.AppendLine("--" + boundary + "--");
                    sb.AppendLine();

                    formItemBytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                    requestStream.Write(formItemBytes, 0, formItemBytes.Length);

                    requestStream.Close();
                }

                // For error status codes, GetResponseWithoutException returns the error response
                // so its body can be inspected. When there is no response at all it returns null,
                // the next line throws, and the result is "3".
                using (var response = (HttpWebResponse)GetResponseWithoutException(request))
                {
                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    string resultString = reader.ReadToEnd();

                    // A body containing this text counts as a failure even when the status is OK.
                    bool CredsNotValid = resultString.Contains("Credentials are not valid");

                    if (response.StatusCode != HttpStatusCode.OK || CredsNotValid)
                    {
                        //het is niet gelukt om het bestand te uploaden
                        logger.Error(string.Format("Fout bij het uploaden van het bestand {0}. Error: {1}", fileFullPath, response.StatusCode));

                        string resultToTrace = string.Empty;

                        if (!CredsNotValid)
                        {
                            JavaScriptSerializer js = new JavaScriptSerializer();
                            // The error body is read as a flat JSON object of strings, and its
                            // status, message, title and detail values are joined for the log. A
                            // body that is not such an object throws here, so the result becomes
                            // "3" instead of "2".
                            Dictionary<string, string> dict = js.Deserialize<Dictionary<string, string>>(resultString);

                            if (dict.ContainsKey("status"))
                                resultToTrace = "status: " + dict["status"] + "   ";

                            if (dict.ContainsKey("message"))
                                resultToTrace = resultToTrace + "message: " + dict["message"] + "   ";

                            if (dict.ContainsKey("title"))
                                resultToTrace = resultToTrace + "title: " + dict["title"] + "   ";

                            if (dict.ContainsKey("detail"))
                                resultToTrace = resultToTrace + "detail: " + dict["detail"] + "   ";
                        }
                        else
                        {
                            resultToTrace = "Credentials are not valid";
                        }

                        // When none of the known keys is present, the response object's text is
                        // logged instead.
                        if (resultToTrace.Length == 0)
                            resultToTrace = response.ToString();

                        logger.Error(string.Format("Fout bij het uploaden van het bestand {0}. Error: {1}", fileFullPath, resultToTrace));

                        uploadResult = "2";
                    }
                    else
                    {
                        uploadResult = "1";
                    }
                }

            }
            catch (Exception ex)
            {
                uploadResult = "3";
                logger.ErrorException(string.Format("Fout bij het uploaden van het bestand {0}", fileFullPath), ex);
            }
            finally
            {
                //Clean up
                requestStream = null;
                request = null;

            }

            return uploadResult;
        }

        /// <summary>
        /// Extension method on WebRequest. When a WebException carries a response, such as a 400 or
        /// 500 answer, that response is returned instead of thrown. Other exceptions propagate, and
        /// the result is null when the WebException has no response.
        /// </summary>
        public static WebResponse GetResponseWithoutException(this WebRequest request)
        {
            if (request == null)
                throw new ArgumentNullException("request");

            try
            {
                return request.GetResponse();
            }
            catch (WebException webException)
            {
                return webException.Response;
            }
        }

        /// <summary>
        /// Replaces characters not allowed in Windows file names with '-'. A double quote becomes a
        /// single quote so it cannot end the quoted filename in the Content-Disposition header. For
        /// example, "a:b?.pdf" becomes "a-b-.pdf".
        /// </summary>
        private static string fileNameCharReplacements(string filename)
        {
            string out_filename = filename;
            try
            {
                out_filename = out_filename.Replace(@"\", "-");
                out_filename = out_filename.Replace("/", "-");
                out_filename = out_filename.Replace("\"", "'");
                out_filename = out_filename.Replace(":", "-");
                out_filename = out_filename.Replace("*", "-");
                out_filename = out_filename.Replace("?", "-");
                out_filename = out_filename.Replace(">", "-");
                out_filename = out_filename.Replace("<", "-");
                out_filename = out_filename.Replace("|", "-");
            }
            catch
            {
            }

            return out_filename;
        }

        /// <summary>
        /// Reads ProductVersion from this executable's version resource and falls back to "-" when
        /// reading fails.
        /// </summary>
        private static string getProductVersion()
        {
            string Ret = "-";

            try
            {
                Ret = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            }
            catch
            {
            }

            return Ret;
        }

        /// <summary>
        /// Formats the last-write time as day-month-year with 24-hour hours and minutes. If reading
        /// the file info fails, the current time is used instead, so the date field is never left
        /// out.
        /// </summary>
        private static string getFileDate(string fileFullPath)
        {
            DateTime datum;
            try
            {
                FileInfo fileInfo = new FileInfo(fileFullPath);
                datum = fileInfo.LastWriteTime;
                return datum.ToString("dd-MM-yyyy HH:mm");
            }
            catch
            {
                datum = DateTime.Now;
                return datum.ToString("dd-MM-yyyy HH:mm");
            }
        }

        /// <summary>
        /// Appends the upload route to the endpoint with one slash between them, whether or not the
        /// configured endpoint already ends in '/'.
        /// </summary>
        private static string adaptUrl(string url)
        {
            if (url.EndsWith("/"))
            {
                return url + "apiupload";
            }
            else
            {
                return url + "/apiupload";
            }
        }

        /// <summary>
        /// Keeps the folder and the extension and cuts the name without extension to fit the
        /// adapter's maximum. With a maximum of 20, "D:\ok\abcdefghijkl.pdf" (22 characters) keeps
        /// "D:\ok\" (6) and ".pdf" (4), leaving 10 for the name, so it becomes
        /// "D:\ok\abcdefghij.pdf".
        /// </summary>
        private static string adaptFileFullNameLength(string fileFullName, IUploadAdapter adapter)
        {
            if (fileFullName.Length <= adapter.getMaxLengthFileFullname())
                return fileFullName;

            string filePath = Path.GetDirectoryName(fileFullName);
            // GetDirectoryName returns null for a root path, and then no folder part is put in
            // front of the name.
            if (filePath != null)
            {
                filePath += @"\";
            }
            else
            {
                filePath = "";
            }
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileFullName);
            string fileExtension = Path.GetExtension(fileFullName);

            int allowedLengthFileWithoutExtension = adapter.getMaxLengthFileFullname() - filePath.Length - fileExtension.Length;

            fileNameWithoutExtension = fileNameWithoutExtension.Substring(0, allowedLengthFileWithoutExtension);

            return filePath + fileNameWithoutExtension + fileExtension;
        }
    }
}
