/*
 * Lets a server-side program drive a remote desktop client through a dynamic virtual channel and
 * exposes that ability to COM. Most public methods build a text command, send it through one
 * shared DVCCommunication object and parse the reply. Requests and replies are UTF-16 strings of
 * '|'-separated fields, and the first reply field holds a status. An unexpected status usually
 * becomes an exception carrying the reply or just its status field. File bodies travel outside the
 * command text: the save methods announce a file and stream it in chunks with SetRawData, and
 * UploadFileFromRemoteClient requests a client file and reads it back with GetRawData until it
 * gets an empty chunk. The signing, certificate, bank and SAFStorage methods chain these steps:
 * write server temp files, copy them to the client, run a client command, pull a result file back
 * and delete the temporary files on both sides.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using System.Windows.Forms;
using System.Collections.Generic;
using DVCCommunicationServer;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Linq;
using System.Xml.Serialization;
using RDPFileLib.Properties;
using System.Xml.Linq;

namespace RDPFileLib
{
    using FileCommand = RDPFileCommon.FileCommand;

    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM callers reach these
    /// members through IRDPFile, the default interface named below, under the fixed ProgId and GUID
    /// given here. Every client exchange in the class, including file streaming, goes through the
    /// static DvcCommunication property, so all instances in one process share a single
    /// DVCCommunication object.
    /// </summary>
    [ComVisible(true)]
    [ProgId("CALREBEX.TerminalFileSystemServer")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IRDPFile))]
    [Guid("acd5530e-2c83-4d6c-8d29-19de639bfed3")]
    public class RDPFile : TerminalNative, IRDPFile
    {
        #region skip init in requests

        /// <summary>
        /// RemoteRequestClientCommand sets this before it sends setlanguage, so the handshake
        /// happens once per instance. The recursive call it makes for setlanguage therefore skips
        /// the handshake block. If setlanguage fails, the flag is already true and later calls do
        /// not retry it.
        /// </summary>
        private bool languageSent = false;

        #endregion

        #region DvcCommunication

        /// <summary>
        /// Static and assigned only by the property below, so it is created on first use and then
        /// shared by every instance for the life of the process.
        /// </summary>
        private static DVCCommunication dvcCommunication;
        /// <summary>
        /// Creates the channel with a fixed client-side name the first time it is read; later reads
        /// return the same object.
        /// </summary>
        public static DVCCommunication DvcCommunication
        {
            get
            {
                if (dvcCommunication == null)
                {
                    dvcCommunication = new DVCCommunication("CALREBEX.TerminalFileSystemClient2");
                }
                return dvcCommunication;
            }
        }

        #endregion DvcCommunication

        #region TestDVC
        /// <summary>
        /// Sends the raw text as UTF-16 with no command prefix and decodes the reply the same way.
        /// It calls the channel directly instead of going through RemoteRequestClientCommand, so it
        /// neither sends setlanguage nor sets languageSent.
        /// </summary>
        public string TestDVC(string request)
        {
            byte[] _request = System.Text.Encoding.Unicode.GetBytes(request);
            byte[] _response = DvcCommunication.VirtualChannelSendCommand(_request, false);
            return System.Text.Encoding.Unicode.GetString(_response);
        }
        #endregion TestDVC

        #region ShowSaveFileDialog

        public DialogResult ShowSaveFileDialog(ref string SaveFileDialog_FileName, string SaveFileDialog_Filter)
        {
            // -1 is the starting filter index. The index that ShowSaveFileDialogFI writes back
            // through ref lands in this local and is discarded, so callers of this overload get
            // only the file name.
            int filterIndex = -1;
            return ShowSaveFileDialogFI(ref SaveFileDialog_FileName, SaveFileDialog_Filter, ref filterIndex);
        }

        public DialogResult ShowSaveFileDialogFI(ref string SaveFileDialog_FileName, string SaveFileDialog_Filter, ref int filterIndex)
        {
            // The data part is filterIndex;fileName;filter, so the request looks like
            // savefiledialogfilter|-1;report.xml;XML files|*.xml. The filter text may itself
            // contain '|'. The request is sent as one string, and only the reply is split.
            string result = this.RemoteRequestClientCommand(FileCommand.savefiledialogfilter, filterIndex.ToString() + ";" + SaveFileDialog_FileName + ";" + SaveFileDialog_Filter);
            // An OK reply such as savefiledialogfilterok|C:\Out\report.xml|2 splits into the
            // status, the chosen path and the filter index 2.
            string[] results = result.Split(new char[] { '|' });
            // The ref path is emptied before the status is checked. After Cancel, or when the
            // unknown-status exception is thrown, the caller's variable therefore holds an empty
            // string rather than the name it passed in.
            SaveFileDialog_FileName = "";
            if (results[0] == FileCommand.savefiledialogfilterok.ToString())
            {
                SaveFileDialog_FileName = results[1];
                // A reply with fewer than three fields throws IndexOutOfRangeException here. A
                // third field that is not numeric makes int.Parse throw FormatException.
                filterIndex = int.Parse(results[2]);
                return DialogResult.OK;
            }
            else if (results[0] == FileCommand.savefiledialogfiltercancel.ToString())
            {
                return DialogResult.Cancel;
            }
            else
            {
                // Any status other than ok or cancel counts as an error, and the full reply text
                // becomes the exception message.
                throw new ApplicationException(result);
            }
        }

        #endregion

        #region FolderBrowserDialog

        public DialogResult FolderBrowserDialog(ref string FolderBrowserDialogPath)
        {
            // Sends the starting folder. An OK reply is folderbrowserdialogok followed by the
            // chosen path. As with the save dialog, the ref path is cleared before the status is
            // checked, so both Cancel and errors leave it empty.
            string result = this.RemoteRequestClientCommand(FileCommand.folderbrowserdialog, FolderBrowserDialogPath);
            string[] results = result.Split(new char[] { '|' });
            FolderBrowserDialogPath = "";
            if (results[0] == FileCommand.folderbrowserdialogok.ToString())
            {
                FolderBrowserDialogPath = results[1];
                return DialogResult.OK;
            }
            else if (results[0] == FileCommand.folderbrowserdialogcancel.ToString())
            {
                return DialogResult.Cancel;
            }
            else
            {
                throw new ApplicationException(result);
            }
        }

        #endregion

        #region SaveFileToRemoteClient

        public void SaveFileToRemoteClient(string RemoteClientFileName, string LocalFile)
        {
            // The local file is opened read-only with FileShare.Read, so other readers are not
            // blocked while it streams. The using block closes it even when the request or the
            // transfer throws.
            using (FileStream fs = File.Open(LocalFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long FileSize = fs.Length;

                // The client receives the target path and the byte count before any data, for
                // example rdpsavefile|C:\Temp\a.pdf;2048. The chunks sent by UploadFileToClient
                // follow this announcement.
                string result = this.RemoteRequestClientCommand(FileCommand.rdpsavefile, RemoteClientFileName + ";" + FileSize.ToString());
                string[] results = result.Split(new char[] { '|' });



                // Only the first reply field is examined. rdpsavefile2ok sets the flag and any
                // other answer leaves it false. The flag is passed to UploadFileToClient, and
                // streaming takes place in both cases.
                bool useSetRawData = false;
                if (FileCommand.rdpsavefile2ok.ToString() == results[0])
                {
                    useSetRawData = true;
                }
                else
                {
                    useSetRawData = false;
                }


                UploadFileToClient(fs, useSetRawData);

                fs.Close();
            }
        }

        public void SaveTempFileToRemoteClient(out string RemoteClientFileName, string LocalFile)
        {
            using (FileStream fs = File.Open(LocalFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long FileSize = fs.Length;

                // The target name before ';' is left empty, as in rdpsavefile|;2048. The client
                // reports the path it chose in the second reply field, which becomes
                // RemoteClientFileName.
                string result = this.RemoteRequestClientCommand(FileCommand.rdpsavefile, ";" + FileSize.ToString());
                string[] results = result.Split(new char[] { '|' });



                // The second field is read before the status is looked at. A reply without one
                // throws IndexOutOfRangeException before any file data is sent.
                RemoteClientFileName = results[1];


                bool useSetRawData = false;
                if (FileCommand.rdpsavefile2ok.ToString() == results[0])
                {
                    useSetRawData = true;
                }
                else
                {
                    useSetRawData = false;
                }


                UploadFileToClient(fs, useSetRawData);

                fs.Close();
            }
        }

        #endregion

        #region ShowOpenFileDialog / UploadFileFromRemoteClient

        public DialogResult ShowOpenFileDialog(out string FileName, string OpenFileDialog_Filter, string InitialPath)
        {
            // Seeds the filter index with -1 and drops the index returned through ref, so this
            // overload yields only the chosen name.
            int filterIndex = -1;
            return ShowOpenFileDialogFI(out FileName, OpenFileDialog_Filter, InitialPath, ref filterIndex);
        }

        public DialogResult ShowOpenFileDialogWithTitle(out string FileName, string OpenFileDialog_Filter, string InitialPath, string title)
        {
            int filterIndex = -1;
            // Same as ShowOpenFileDialog, but the title is forwarded.
            // ShowOpenFileDialogFIWithTitle appends it as a fourth ';'-separated field.
            return ShowOpenFileDialogFIWithTitle(out FileName, OpenFileDialog_Filter, InitialPath, ref filterIndex, title);
        }

        public DialogResult ShowOpenFileDialogFI(out string FileName, string OpenFileDialog_Filter, string InitialPath, ref int filterIndex)
        {
            // The data part is filterIndex;initialPath;filter, for example -1;C:\Docs;PDF|*.pdf.
            // FileName is an out parameter here, so each returning branch assigns it. On the
            // exception branch the caller receives no value.
            string result = this.RemoteRequestClientCommand(FileCommand.openfiledialogfilter, filterIndex.ToString() + ";" + InitialPath + ";" + OpenFileDialog_Filter);
            string[] results = result.Split(new char[] { '|' });
            if (results[0] == FileCommand.openfiledialogfilterok.ToString())
            {
                // An OK reply looks like openfiledialogfilterok|C:\Docs\a.pdf|1, which yields the
                // path and filter index 1. A reply missing the third field throws when results[2]
                // is read.
                FileName = results[1];
                filterIndex = int.Parse(results[2]);
                return DialogResult.OK;
            }
            else if (results[0] == FileCommand.openfiledialogfiltercancel.ToString())
            {
                FileName = "";
                return DialogResult.Cancel;
            }
            else
            {
                throw new ApplicationException(result);
            }
        }
        public DialogResult ShowOpenFileDialogFIWithTitle(out string FileName, string OpenFileDialog_Filter, string InitialPath, ref int filterIndex, string title)
        {
            // The title goes after the filter as a fourth ';' field. The command is the same
            // openfiledialogfilter used by the three-field form, and the reply is parsed the same
            // way.
            string result = this.RemoteRequestClientCommand(FileCommand.openfiledialogfilter, filterIndex.ToString() + ";" + InitialPath + ";" + OpenFileDialog_Filter + ";" + title);
            string[] results = result.Split(new char[] { '|' });
            if (results[0] == FileCommand.openfiledialogfilterok.ToString())
            {
                FileName = results[1];
                filterIndex = int.Parse(results[2]);
                return DialogResult.OK;
            }
            else if (results[0] == FileCommand.openfiledialogfiltercancel.ToString())
            {
                FileName = "";
                return DialogResult.Cancel;
            }
            else
            {
                throw new ApplicationException(result);
            }
        }

        /// <summary>
        /// Wersja wielokrotna
        /// </summary>
        /// <param name="FileNames"></param>
        /// <param name="OpenFileDialog_Filter"></param>
        /// <param name="InitialPath"></param>
        /// <returns></returns>
        public DialogResult ShowOpenFileDialogMulti(out string[] FileNames, string OpenFileDialog_Filter, string InitialPath)
        {
            // Starts from filter index -1 and discards the index the dialog reports, returning
            // only the selected names.
            int filterIndex = -1;
            return ShowOpenFileDialogFIMulti(out FileNames, OpenFileDialog_Filter, InitialPath, ref filterIndex);
        }

        /// <summary>
        /// Wersja wielokrotna
        /// </summary>
        /// <param name="FileNames"></param>
        /// <param name="OpenFileDialog_Filter"></param>
        /// <param name="InitialPath"></param>
        /// <param name="filterIndex"></param>
        /// <returns></returns>
        public DialogResult ShowOpenFileDialogFIMulti(out string[] FileNames, string OpenFileDialog_Filter, string InitialPath, ref int filterIndex)
        {
            // Multi-select uses its own command. Its OK reply does not list the names directly.
            // The second field is the path of an XML file on the client that lists them, and the
            // third field is the filter index.
            string result = this.RemoteRequestClientCommand(FileCommand.openfiledialogfiltermulti, filterIndex.ToString() + ";" + InitialPath + ";" + OpenFileDialog_Filter);
            string[] results = result.Split(new char[] { '|' });
            if (results[0] == FileCommand.openfiledialogfiltermultiok.ToString())
            {
                string FileName_xmlFileOnClient = results[1];
                filterIndex = int.Parse(results[2]);

                // A GUID-named .tmp file in the server temp folder receives the downloaded list,
                // so simultaneous calls do not overwrite each other's copy.
                var newServerTempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".tmp");

                this.UploadFileFromRemoteClient(FileName_xmlFileOnClient, newServerTempFile);

                string xmlFileContent = "";

                // UploadFileFromRemoteClient has just created this file, so OpenOrCreate opens the
                // existing file. Its bytes are read in a single Read call and decoded as UTF-16
                // (Encoding.Unicode).
                using (FileStream fs = File.Open(newServerTempFile, FileMode.OpenOrCreate, FileAccess.Read))
                {
                    byte[] fContent = new byte[fs.Length];
                    fs.Read(fContent, 0, fContent.Length);
                    fs.Close();

                    xmlFileContent = System.Text.Encoding.Unicode.GetString(fContent);
                }

                var doc = new XmlDocument();
                doc.LoadXml(xmlFileContent);

                var files = new List<string>();

                // Only the direct children of the document's first node are scanned. Names are
                // lowercased before comparison, so elements named file and File both count and any
                // other child is skipped. A root holding a file element, a File element and a dir
                // element yields two names.
                foreach (XmlNode node in doc.FirstChild.ChildNodes)
                {
                    if (node.Name.ToLower() == "file")
                    {
                        files.Add(node.InnerText);
                    }
                }

                FileNames = files.ToArray();

                // After a successful parse both copies of the list are removed: DeleteFile asks
                // the client to delete its XML, and File.Delete removes the server temp file.
                DeleteFile(FileName_xmlFileOnClient);
                File.Delete(newServerTempFile);
                return DialogResult.OK;
            }
            else if (results[0] == FileCommand.openfiledialogfiltermulticancel.ToString())
            {
                // Cancel returns an empty array rather than null, so callers can loop over the
                // result without a null check.
                FileNames = new string[0];
                return DialogResult.Cancel;
            }
            else
            {
                throw new ApplicationException(result);
            }
        }

        /// <summary>
        /// Copies a client file to LocalFile on the server. It reads the file's properties,
        /// requests the file with uploadfile, then writes the raw-data stream into LocalFile.
        /// </summary>
        public void UploadFileFromRemoteClient(string RemoteClientFileName, string LocalFile)
        {
            //Sprawdz rozmiar pliku
            FileProperties fileProperties = this.GetFileProperties(RemoteClientFileName);

            // GetFileProperties runs first and throws unless the client answers with the fileprop
            // status, so a missing file fails before uploadfile is sent. Its FileSize is passed on
            // to FileDownload. The stream itself ends when GetRawData returns an empty chunk.
            string result = this.RemoteRequestClientCommand(FileCommand.uploadfile, RemoteClientFileName);
            string[] results = result.Split(new char[] { '|' });
            // If the client does not answer uploadfileok, its reply is thrown and LocalFile is
            // not touched.
            if (results[0] == FileCommand.uploadfileok.ToString())
            {
                // FileMode.Create truncates an existing LocalFile or creates a new one. This
                // happens only after the client has accepted the request.
                using (FileStream fs = File.Open(LocalFile, FileMode.Create, FileAccess.Write))
                {
                    this.FileDownload(fileProperties.FileSize, fs);
                    fs.Close();
                }
            }
            else
            {
                throw new ApplicationException(result);
            }
        }

        #endregion

        #region FileExist / DirectoryExist / CreateDirectory / GetFileProperties / ExecuteFile / SetFileReadOnly

        public bool FileExist(string RemoteClientFileName)
        {
            // The reply status is the command name itself, with no ok suffix, and the second field
            // is a number where any nonzero value means the file exists. fileexist|1 gives true
            // and fileexist|0 gives false.
            string result = this.RemoteRequestClientCommand(FileCommand.fileexist, RemoteClientFileName);
            string[] results = result.Split(new char[] { '|' });
            if (results[0] != FileCommand.fileexist.ToString())
            {
                throw new ApplicationException(result);
            }
            return int.Parse(results[1]) != 0;
        }

        public bool DirectoryExist(string RemoteClientDirectoryFullPath)
        {
            // Works like FileExist: the status field must equal directoryexist, and a nonzero
            // second field means the directory is present.
            string result = this.RemoteRequestClientCommand(FileCommand.directoryexist, RemoteClientDirectoryFullPath);
            string[] results = result.Split(new char[] { '|' });
            if (results[0] != FileCommand.directoryexist.ToString())
            {
                throw new ApplicationException(result);
            }
            return int.Parse(results[1]) != 0;
        }

        public void CreateDirectory(string RemoteClientDirectoryFullPath)
        {
            // Success requires a first field of exactly createdirectoryok, built by appending ok
            // to the command name. Any other reply is thrown whole.
            string result = this.RemoteRequestClientCommand(FileCommand.createdirectory, RemoteClientDirectoryFullPath);
            string[] results = result.Split(new char[] { '|' });
            if (results[0] != FileCommand.createdirectory.ToString() + "ok")
            {
                throw new ApplicationException(result);
            }
        }

        public FileProperties GetFileProperties(string RemoteClientFileName)
        {
            FileProperties ret = new FileProperties();

            // The reply layout is fileprop|path|size|modified|readonly, and the fields are parsed
            // in that order below. A reply with fewer than five fields throws
            // IndexOutOfRangeException.
            string result = this.RemoteRequestClientCommand(FileCommand.fileprop, RemoteClientFileName);
            string[] results = result.Split(new char[] { '|' });
            if (results[0] != FileCommand.fileprop.ToString())
            {
                throw new ApplicationException(result);
            }
            ret.FilePath = results[1];
            // The size is parsed as an int, so a reported size above int.MaxValue (2,147,483,647
            // bytes) throws OverflowException. FileSize and UploadFileFromRemoteClient inherit
            // this limit because both call this method.
            ret.FileSize = int.Parse(results[2]);
            // The timestamp is parsed with the en-US culture, so month-first text is expected
            // whatever the server's current culture is.
            ret.DateMod = DateTime.Parse(results[3], new System.Globalization.CultureInfo("en-US"));
            // Any nonzero number marks the file read-only.
            ret.IsReadonly = int.Parse(results[4]) != 0;
            return ret;
        }

        /// <summary>
        /// Each of these three helpers makes its own fileprop round trip, so reading several
        /// properties this way costs one client request per property.
        /// </summary>
        public DateTime FileModifiedTime(string remoteClientFileName)
        {
            return GetFileProperties(remoteClientFileName).DateMod;
        }

        public bool FileIsReadOnly(string remoteClientFileName)
        {
            return GetFileProperties(remoteClientFileName).IsReadonly;
        }

        public int FileSize(string remoteClientFileName)
        {
            return GetFileProperties(remoteClientFileName).FileSize;
        }

        public int ExecuteFile(string RemoteClientFileName)
        {
            // Delegates to the two-argument form with an empty application-name field.
            return ExecuteFile(RemoteClientFileName, "");
        }

        public int ExecuteFile(string RemoteClientFileName, string applicationName)
        {
            // The path and the application are joined with '|', not ';', for example
            // executefile|C:\doc.pdf|viewer.exe. With the one-argument overload the request ends
            // in a bare '|'. An OK reply is executefileok followed by a number.
            string result = this.RemoteRequestClientCommand(FileCommand.executefile, RemoteClientFileName + "|" + applicationName);
            string[] results = result.Split(new char[] { '|' });
            if (results[0] != FileCommand.executefileok.ToString())
            {
                throw new ApplicationException(result);
            }

            // A bare executefileok with no second field is accepted, and the check below turns it
            // into -1.
            if (results.Length >= 2)
            {
                result = results[1];
            }
            else
            {
                result = "";
            }

            // An empty or missing second field means the client returned no id, reported as -1.
            if (string.IsNullOrEmpty(result))
            {
                return -1;
            }
            else
            {
                return int.Parse(result);
            }
        }

        public void SetFileReadOnly(string RemoteClientFileName, bool RO)
        {
            // The flag is sent as 1 or 0 after a '|', for example setreadonly|C:\a.txt|1. Success
            // needs the first field setreadonlyok.
            string result = this.RemoteRequestClientCommand(FileCommand.setreadonly, RemoteClientFileName + "|" + (RO ? 1 : 0).ToString());
            string[] results = result.Split(new char[] { '|' });
            if (results[0] != FileCommand.setreadonly.ToString() + "ok")
            {
                throw new ApplicationException(result);
            }
        }

        public bool RemoteProcessExists(int processId)
        {
            // The process id is sent as decimal text. An OK reply is remoteprocessexistsok
            // followed by a number, where nonzero means the process is running.
            string result = this.RemoteRequestClientCommand(FileCommand.remoteprocessexists, processId.ToString());
            string[] results = result.Split(new char[] { '|' });
            if (results[0] != FileCommand.remoteprocessexistsok.ToString())
            {
                throw new ApplicationException(result);
            }

            if (results.Length >= 2)
            {
                result = results[1];
            }
            else
            {
                result = "";
            }

            // An empty or missing second field is reported as "not running" rather than as an error.
            if (string.IsNullOrEmpty(result))
            {
                return false;
            }
            else
            {
                return int.Parse(result) != 0;
            }
        }


        #endregion

        #region Download/Upload Files (DVC)

        /// <summary>
        /// Streams the file announced by the save methods to the client in pieces of
        /// RDPFileCommon.CHANNEL_CHUNK_LENGTH - 2 bytes, each passed to SetRawData. With a
        /// 2500-byte file and a piece size of 1000 it sends 1000, 1000 and 500 bytes. An empty file
        /// sends nothing because the loop condition fails at once.
        /// </summary>
        private void UploadFileToClient(FileStream fs, bool setRawData)
        {

            int bytesRead = 0;

            while (bytesRead < fs.Length)
            {
                int toRead = RDPFileCommon.CHANNEL_CHUNK_LENGTH - 2;
                // When the remaining bytes fit in one piece, the read is shortened to exactly that
                // remainder, so the last buffer is not padded.
                if (fs.Position + toRead >= fs.Length)
                {
                    toRead = (int)(fs.Length - fs.Position);
                }

                // Each buffer is sized to toRead, so the final short piece is passed to SetRawData
                // at its exact length.
                byte[] buffer = new byte[toRead];
                fs.Read(buffer, 0, toRead);
                bytesRead += toRead;

                DvcCommunication.SetRawData(buffer);
            }

        }

        public string GetTempPath()
        {
            // The reply must start with the literal status gettemppath, and the client's temp
            // folder is the second field. The signature helpers below use it to place their
            // working copies.
            string result = this.RemoteRequestClientCommand(FileCommand.gettemppath, "");
            if (result.Split(new char[] { '|' })[0] != "gettemppath")
            {
                throw new ApplicationException(result);
            }
            return result.Split(new char[] { '|' })[1];
        }

        public void DeleteFile(string remoteClientFileName)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.deletefile, remoteClientFileName);
            // The whole reply must equal deletefileok. Anything else, including a reply with extra
            // fields, is thrown as the message.
            if (result != "deletefileok")
            {
                throw new ApplicationException(result);
            }
        }

        /// <summary>
        /// Reads the body of a file after UploadFileFromRemoteClient's uploadfile request was
        /// accepted. GetRawDataPrepare runs once, then GetRawData is called repeatedly and each
        /// chunk is appended and flushed to fsTo. A zero-length chunk ends the loop, so an empty
        /// client file gives an empty local file.
        /// </summary>
        private void FileDownload(int fileSize, FileStream fsTo)
        {

            #region Use SetRawData/GetRawData

            DvcCommunication.GetRawDataPrepare();
            while (true)
            {
                var readed = DvcCommunication.GetRawData();
                if (readed.Length == 0)
                    break;

                fsTo.Write(readed, 0, readed.Length);
                fsTo.Flush();
            }
            #endregion
        }

        #endregion


        #region SBBXAdESSignature / SBBPAdESSignature


        /// <summary>
        /// Signs a server XML file on the client. A copy goes into the client temp folder under the
        /// same file name, the client signs it there, and the signed copy replaces the server file.
        /// For D:\In\doc.xml and a client temp folder of C:\Temp, the client path is
        /// C:\Temp\doc.xml.
        /// </summary>
        public void SBBXAdESSignature(string xmlFilePath, string thumprint)
        {
            string tempClientFile = Path.Combine(this.GetTempPath(), Path.GetFileName(xmlFilePath));
            this.SaveFileToRemoteClient(tempClientFile, xmlFilePath);

            // The data part is clientPath;thumbprint. The reply is lowercased before comparison,
            // so the status match ignores case, but the whole reply must match.
            string val = this.RemoteRequestClientCommand(FileCommand.sbbxadessignature, tempClientFile + ";" + thumprint);

            if (val.ToLower() != "sbbxadessignatureok")
            {
                throw new ApplicationException(val);
            }
            else
            {
                // On success the server file is removed first, then rewritten at the same path
                // from the client copy, and finally the client copy is deleted.
                File.Delete(xmlFilePath);
                this.UploadFileFromRemoteClient(tempClientFile, xmlFilePath);
                this.DeleteFile(tempClientFile);
            }

        }

        /// <summary>
        /// Follows the same flow as SBBXAdESSignature, with showSignature placed between the path
        /// and the thumbprint: clientPath;showSignature;thumbprint.
        /// </summary>
        public void SBBPAdESSignature(string xmlFilePath, string showSignature, string thumprint)
        {
            string tempClientFile = Path.Combine(this.GetTempPath(), Path.GetFileName(xmlFilePath));
            this.SaveFileToRemoteClient(tempClientFile, xmlFilePath);

            string val = this.RemoteRequestClientCommand(FileCommand.sbbpadessignature, tempClientFile + ";" + showSignature + ";" + thumprint);

            if (val.ToLower() != "sbbpadessignatureok")
            {
                throw new ApplicationException(val);
            }
            else
            {
                File.Delete(xmlFilePath);
                this.UploadFileFromRemoteClient(tempClientFile, xmlFilePath);
                this.DeleteFile(tempClientFile);
            }
        }
        #endregion

        /// <summary>
        /// Both paths name files on the client. With isJPK the xadessignjpk command receives only
        /// the two paths and certThumbprint is not sent. Otherwise xadessign receives the two paths
        /// plus, when a thumbprint is given, that thumbprint as a third '|' field.
        /// </summary>
        public void SignXadesXmlFile(string RemoteClientFileName, string RemoteClientSignedFileName, bool isJPK = false, string certThumbprint = null)
        {
            string result = string.Empty;
            string commandData = RemoteClientFileName + "|" + RemoteClientSignedFileName;
            if (isJPK)
            {
                result = this.RemoteRequestClientCommand(FileCommand.xadessignjpk, commandData);
            }
            else
            {
                if (certThumbprint != null)
                    commandData += "|" + certThumbprint;
                result = this.RemoteRequestClientCommand(FileCommand.xadessign, commandData);
            }

            // The reply is compared case-insensitively as a whole against xadessignok, so a reply
            // with any extra field counts as failure.
            if (result.ToLower() != "xadessignok")
            {
                throw new ApplicationException(result);
            }
        }

        /// <summary>
        /// On success the reply's second and third fields carry the thumbprint the client used and
        /// an identifier type. Both ref parameters are overwritten only after the status check
        /// passes.
        /// </summary>
        public void SignXadesXmlKSeF(string RemoteClientFileName, string RemoteClientSignedFileName, ref string thumbprint, ref string authIdenType)
        {
            string result = string.Empty;
            result = this.RemoteRequestClientCommand(FileCommand.xadessignksef, RemoteClientFileName + "|" + RemoteClientSignedFileName + "|" + thumbprint);
            string[] results = result.Split(new char[] { '|' });

            if (results[0] != FileCommand.xadessignksefok.ToString())
            {
                throw new ApplicationException(result);
            }
            thumbprint = results[1];
            authIdenType = results[2];
        }

        /// <summary>
        /// Opens the client's certificate picker. selectcertyficateok returns the thumbprint and
        /// the certificate name in fields two and three. Cancel returns false with both outputs
        /// empty, and any other reply is thrown.
        /// </summary>
        public bool SelectCertificate(out string fingerPring, out string certName)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.selectcertyficate, "");
            string[] results = result.Split(new char[] { '|' });

            if (results[0] == FileCommand.selectcertyficateok.ToString())
            {
                fingerPring = results[1];
                certName = results[2];
                return true;
            }
            else if (results[0] == FileCommand.selectcertyficatecancel.ToString())
            {
                certName = "";
                fingerPring = "";
                return false;
            }
            else
            {
                throw new ApplicationException(result);
            }
        }

        /// <summary>
        /// Wyświetla okienko zawierające informacje o certyfikatach.
        /// </summary>
        /// <param name="_certThumbprint">Thumbprint certyfikatu</param>
        /// <param name="_certName">Nazwa certyfikatu</param>
        public void CertificateSelectWithParams(string _params, out string _certThumbprint, out string _certName)
        {
            // The params text is forwarded unchanged. ok fills the thumbprint and name from fields
            // two and three, cancel sets both to empty strings, and any other reply throws.
            string result = this.RemoteRequestClientCommand(FileCommand.certificate_select_with_params, _params);
            string[] results = result.Split(new char[] { '|' });

            if (results[0] == FileCommand.certificate_select_with_params_ok.ToString())
            {
                _certThumbprint = results[1];
                _certName = results[2];
                return;
            }
            else if (results[0] == FileCommand.certificate_select_with_params_cancel.ToString())
            {
                _certThumbprint = "";
                _certName = "";
                return;
            }
            else
            {
                throw new ApplicationException(result);
            }
        }

        /// <summary>
        /// Wyświetla okienko zawierające informacje o certyfikacie na podstawie Thumbprintu.
        /// </summary>
        /// <param name="_certThumbprint">Thumbprint certyfikatu</param>
        public void CertificateView(string _certThumbprint, out string _result)
        {
            // The reply is judged with the same ok and notfound statuses used by
            // CertificateSelectWithParams. On ok the output echoes the thumbprint passed in, and
            // on notfound it is an empty string.
            string result = this.RemoteRequestClientCommand(FileCommand.certificate_view, _certThumbprint);
            string[] results = result.Split(new char[] { '|' });

            if (results[0] == FileCommand.certificate_select_with_params_ok.ToString())
            {
                _result = _certThumbprint;
                return;
            }
            else if (results[0] == FileCommand.certificate_select_with_params_notfound.ToString())
            {
                _result = string.Empty;
                return;
            }
            else
            {
                throw new ApplicationException(result);
            }
        }



        public string SignString(string toSign, string fingerPrint, out string signedFingerPrint)
        {
            // The text is UTF-8 encoded before signing, and the signed bytes are decoded as UTF-8
            // again. Byte sequences that are not valid UTF-8 turn into U+FFFD characters in the
            // returned string.
            return System.Text.Encoding.UTF8.GetString(this.Sign(System.Text.Encoding.UTF8.GetBytes(toSign), fingerPrint, out signedFingerPrint));
        }

        /// <summary>
        /// Moves the data through the client in a round trip. The bytes go to a server temp file,
        /// which is copied to a client temp file named by the client. The private Sign then signs
        /// that file, and the result is read back from the same client path into a second server
        /// temp file whose bytes are returned. On the normal path both server temp files and the
        /// client file are deleted.
        /// </summary>
        public byte[] Sign(byte[] toSign, string fingerPrint, out string signedFingerPrint)
        {
            //wrzucenie na klienta
            string tmpNameOnServer = Path.GetTempFileName();
            FileStream f = new FileStream(tmpNameOnServer, FileMode.Create);
            f.Write(toSign, 0, toSign.Length);
            f.Close();
            f.Dispose();

            string tempfileOnClient = "";
            SaveTempFileToRemoteClient(out tempfileOnClient, tmpNameOnServer);
            // The first server temp file is deleted as soon as the client has its copy.
            new FileInfo(tmpNameOnServer).Delete();

            signedFingerPrint = "";
            try
            {
                // If signing fails, the client copy is deleted and the exception is rethrown with
                // throw;, which keeps its original stack trace.
                Sign(tempfileOnClient, fingerPrint, out signedFingerPrint);
            }
            catch
            {
                DeleteFile(tempfileOnClient);
                throw;
            }

            //sciagniecie podpisanego
            tmpNameOnServer = Path.GetTempFileName();
            this.UploadFileFromRemoteClient(tempfileOnClient, tmpNameOnServer);
            this.DeleteFile(tempfileOnClient);

            f = new FileStream(tmpNameOnServer, FileMode.Open);
            byte[] data = new byte[f.Length];
            // The signed file is read with one Read call into a buffer sized to the file length.
            f.Read(data, 0, (int)f.Length);
            f.Close();
            f.Dispose();

            new FileInfo(tmpNameOnServer).Delete();
            return data;
        }


        /// <summary>
        /// Uses the same round trip as Sign(byte[], string, out string), but sends the signpkcs7
        /// command, which reports no thumbprint. The returned bytes are whatever the client file
        /// holds after signing.
        /// </summary>
        public byte[] SignPkcs7(byte[] toSign, string fingerPrint)
        {
            //wrzucenie na klienta
            string tmpNameOnServer = Path.GetTempFileName();
            FileStream f = new FileStream(tmpNameOnServer, FileMode.Create);
            f.Write(toSign, 0, toSign.Length);
            f.Close();
            f.Dispose();

            string tempfileOnClient = "";


            SaveTempFileToRemoteClient(out tempfileOnClient, tmpNameOnServer);

            new FileInfo(tmpNameOnServer).Delete();

            try
            {
                this.SignPkcs7(tempfileOnClient, fingerPrint);
            }
            catch
            {
                DeleteFile(tempfileOnClient);
                throw;
            }

            //sciagniecie podpisanego
            tmpNameOnServer = Path.GetTempFileName();
            this.UploadFileFromRemoteClient(tempfileOnClient, tmpNameOnServer);
            this.DeleteFile(tempfileOnClient);

            f = new FileStream(tmpNameOnServer, FileMode.Open);
            byte[] data = new byte[f.Length];
            f.Read(data, 0, (int)f.Length);
            f.Close();
            f.Dispose();

            new FileInfo(tmpNameOnServer).Delete();
            return data;
        }

        public void SignPdf(string toSign, ref int certId, out string name)
        {
            // Passes an empty password to the password variant.
            this.SignPdfPassword(toSign, "", ref certId, out name);
        }

        /// <summary>
        /// Signs a server PDF on the client and replaces it. The file is copied to a client temp
        /// path the client picks, signed there with the given certificate id and password,
        /// downloaded to a new server temp file, and copied over the original. certId and name are
        /// overwritten with the values from the client's reply.
        /// </summary>
        public void SignPdfPassword(string toSign, string password, ref int certId, out string name)
        {
            //zapisanie pliku na kliencie
            string remoteClientToSign = "";
            SaveTempFileToRemoteClient(out remoteClientToSign, toSign);

            //podpisanie na kliencie
            SignPdfOnRemoteClientPassword(ref certId, remoteClientToSign, password, out name);

            //sciagniecie podpisanego dokumentu
            string temptoSign = Path.GetTempFileName();
            UploadFileFromRemoteClient(remoteClientToSign, temptoSign);
            DeleteFile(remoteClientToSign);

            // The original is deleted first because File.Copy without the overwrite flag throws
            // when the destination exists. The temp copy is removed afterwards.
            File.Delete(toSign);
            File.Copy(temptoSign, toSign);
            File.Delete(temptoSign);
        }

        public void SignPdfOnRemoteClient(ref int certId, string remoteFile, out string name)
        {
            this.SignPdfOnRemoteClientPassword(ref certId, remoteFile, "", out name);
        }

        public void SignPdfOnRemoteClientPassword(ref int certId, string remoteFile, string password, out string name)
        {
            //podpisanie pliku znajdujacego sie na kliencie
            string result = this.RemoteRequestClientCommand(FileCommand.signpdf, remoteFile + ";" + certId.ToString() + ";" + password);

            // The request above is signpdf|remoteFile;certId;password. An OK reply nests
            // ';'-separated data in its second field: signpdfok|7;Name sets certId to 7 and name
            // to Name.
            string[] results = result.Split(new char[] { '|' });

            if (results[0] != FileCommand.signpdfok.ToString())
            {
                throw new ApplicationException(result);
            }

            // An OK reply whose second field has no ';' throws IndexOutOfRangeException when
            // data[1] is read.
            string[] data = results[1].Split(new char[] { ';' });

            certId = int.Parse(data[0]);
            name = data[1];
        }

        /// <summary>
        /// Same copy, sign, download and replace steps as SignPdfPassword, but the certificate is
        /// chosen and reported by thumbprint instead of a numeric id.
        /// </summary>
        public void SignPdfThumbprintPassword(string toSign, string password, ref string thumbprint, out string name)
        {
            //zapisanie pliku na kliencie
            string remoteClientToSign = "";
            SaveTempFileToRemoteClient(out remoteClientToSign, toSign);

            //podpisanie na kliencie
            SignPdfThumbprintOnRemoteClientPassword(remoteClientToSign, password, ref thumbprint, out name);

            //sciagniecie podpisanego dokumentu
            string temptoSign = Path.GetTempFileName();
            UploadFileFromRemoteClient(remoteClientToSign, temptoSign);
            DeleteFile(remoteClientToSign);

            File.Delete(toSign);
            File.Copy(temptoSign, toSign);
            File.Delete(temptoSign);
        }

        public void SignPdfThumbprint(string toSign, ref string thumbprint, out string name)
        {
            this.SignPdfThumbprintPassword(toSign, "", ref thumbprint, out name);
        }

        public void SignPdfThumbprintOnRemoteClientPassword(string remoteFile, string password, ref string thumbprint, out string name)
        {
            //podpisanie pliku znajdujacego sie na kliencie
            string result = this.RemoteRequestClientCommand(FileCommand.signpdfthumbprint, remoteFile + ";" + thumbprint + ";" + password);

            // The request is signpdfthumbprint|remoteFile;thumbprint;password, and an OK reply is
            // signpdfthumbprintok|thumbprint;name. The thumbprint from the reply replaces the ref
            // value.
            string[] results = result.Split(new char[] { '|' });

            if (results[0] != FileCommand.signpdfthumbprintok.ToString())
            {
                throw new ApplicationException(result);
            }

            string[] data = results[1].Split(new char[] { ';' });

            thumbprint = data[0];
            name = data[1];
        }

        public void SignPdfThumbprintOnRemoteClient(string remoteFile, ref string thumbprint, out string name)
        {
            this.SignPdfThumbprintOnRemoteClientPassword(remoteFile, "", ref thumbprint, out name);
        }

        /// <summary>
        /// Checks a file that is already on the client. hassignatureok|1 returns true and
        /// hassignatureok|0 returns false.
        /// </summary>
        public bool HasSignature(string remoteFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.hassignature, remoteFile);
            string[] results = result.Split(new char[] { '|' });
            if (results[0] != FileCommand.hassignatureok.ToString())
            {
                throw new ApplicationException(result);
            }
            else
                return int.Parse(results[1]) != 0;
        }

        /// <summary>
        /// The user picks a certificate on the client first. Cancelling the picker raises
        /// ApplicationException with a resource message instead of returning an empty result.
        /// </summary>
        public byte[] Sign(byte[] toSign)
        {
            string thumbprint;
            string certName;
            // The chosen thumbprint is what gets passed to the signer; the certificate name in
            // certName is overwritten by the signing call.
            if (!this.SelectCertificate(out thumbprint, out certName))
            {
                throw new ApplicationException(Resources.Nie_wybrano_certyfikatu_do_podpisu);
            }
            else
                return this.Sign(toSign, thumbprint, out certName);
        }



        /// <summary>
        /// Signs a file that is already on the client. signedFingerPrint starts as the requested
        /// fingerprint and is replaced only when the signok reply has a second field. signok alone
        /// keeps the input, while signok|ABC returns ABC.
        /// </summary>
        private void Sign(string filetoSign, string fingerPrint, out string signedFingerPrint)
        {

            string result = this.RemoteRequestClientCommand(FileCommand.sign, filetoSign + ";" + fingerPrint);
            string[] results = result.Split(new char[] { '|' });
            signedFingerPrint = fingerPrint;

            if (results[0] == FileCommand.signok.ToString())
            {
                if (results.Length > 1)
                    signedFingerPrint = results[1];
                return;
            }
            else
            {
                throw new ApplicationException(result);
            }
        }

        /// <summary>
        /// Sends signpkcs7|path;fingerprint and expects signpkcs7ok as the first field. Any further
        /// fields in the reply are ignored.
        /// </summary>
        private void SignPkcs7(string filetoSign, string fingerPrint)
        {

            string result = this.RemoteRequestClientCommand(FileCommand.signpkcs7, filetoSign + ";" + fingerPrint);
            string[] results = result.Split(new char[] { '|' });


            if (results[0] == FileCommand.signpkcs7ok.ToString())
            {
                return;
            }
            else
            {
                throw new ApplicationException(result);
            }
        }


        #region Test - Scanning

        /// <summary>
        /// Start scanning from remote client
        /// </summary>
        /// <param name="fileName">On client externally scanned file name</param>
        /// <returns></returns>
        public bool Scan(ref string fileName, bool onlyOnePage, string imageFormat)
        {
            // Only the file-name part of the ref value is sent, so C:\Scans\page.pdf travels as
            // page.pdf after the one-page flag and the image format text. On scanok the ref value
            // becomes the client path from the second field. scancancel returns false and leaves
            // it unchanged.
            string result = this.RemoteRequestClientCommand(FileCommand.scan, (onlyOnePage ? 1 : 0).ToString() + ";" + imageFormat + ";" + Path.GetFileName(fileName));

            string[] results = result.Split(new char[] { '|' });

            if (results[0] == FileCommand.scancancel.ToString())
            {
                return false;
            }
            if (results[0] != FileCommand.scanok.ToString())
            {
                throw new ApplicationException(result);
            }
            fileName = results[1];
            return true;
        }

        #endregion
        #region RemoteRequestClientCommand

        /// <summary>
        /// Central request path for the command methods. The enum member's name and the data are
        /// joined as name|data, encoded as UTF-16, sent over the shared channel, and the UTF-16
        /// reply is returned as text. The data defaults to an empty string, so GetTempPath sends
        /// gettemppath| with a trailing separator.
        /// </summary>
        private string RemoteRequestClientCommand(FileCommand cmd, string data = "")
        {
            if (!languageSent)
            {
                languageSent = true;

                // The LCID of the calling thread's UI culture is sent as decimal text, for example
                // 1045 for pl-PL or 1033 for en-US. The reply must be exactly setlanguageok.
                string LCID = Thread.CurrentThread.CurrentUICulture.LCID.ToString();
                string result = this.RemoteRequestClientCommand(FileCommand.setlanguage, LCID);
                if (FileCommand.setlanguage.ToString() + "ok" != result)
                {
                    // A failed handshake throws a plain Exception carrying the reply, and the
                    // command that triggered it is never sent.
                    throw new Exception(result);
                }

            }


            string command = cmd.ToString() + "|" + data;
            byte[] request = System.Text.Encoding.Unicode.GetBytes(command);

            byte[] response = DvcCommunication.VirtualChannelSendCommand(request, false);

            return System.Text.Encoding.Unicode.GetString(response);
        }

        #endregion

        #region Send to Client file as Channel


        /// <summary>
        /// Delivers content produced on the server to the client and, in most branches, opens it
        /// there. An http or https appPath is first opened through ExecuteFile with an empty file
        /// name. The method then continues, so with content longer than one character the appPath
        /// branch below runs as well. Content of zero or one character ends the call after that
        /// point.
        /// </summary>
        public void VirtualChannelSend(string channelName, string appPath, string FilePath, string content)
        {

            if (appPath.Contains("https://") || appPath.Contains("http://"))
            {
                //Dziennikarz, należy zamieścić link bez pliku. Tak naprawde jest te globalna obsluga.
                ExecuteFile("", appPath);
            }

            if (content.Length <= 1)
                return;
            if (!String.IsNullOrEmpty(appPath))
            {

                string tmpNameOnServer = "";
                // With an application and no target path, the client picks a temp file name and
                // the application is started on that file.
                if (FilePath == "")
                {
                    tmpNameOnServer = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                    SaveTmpFile(channelName, tmpNameOnServer, content);

                    String tmpNameOnClient;
                    this.SaveTempFileToRemoteClient(out tmpNameOnClient, tmpNameOnServer);
                    this.ExecuteFile(tmpNameOnClient, appPath);

                    File.Delete(tmpNameOnServer);

                }
                else
                {
                    // With both an application and a target path, the content is written to that
                    // client path and opened with the given application.
                    tmpNameOnServer = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                    SaveTmpFile(channelName, tmpNameOnServer, content);
                    this.SaveFileToRemoteClient(FilePath, tmpNameOnServer);
                    this.ExecuteFile(FilePath, appPath);

                    File.Delete(tmpNameOnServer);
                }
            }

            else
            {
                // With no application, the channel name file means save only: the content goes to
                // FilePath and no ExecuteFile follows.
                if (channelName == "file")
                {
                    /*  Wyjatek do zapisu pliku XML podpisanego, zapis XML pod sciezke wskazana we wczesniejszej odp na kliencie.
                     *  Zapisuje zawsze FilePath == sciezka pelna na kliencie (gdy jest client) lub pusta (local).
                     */

                    var tmpNameOnServer = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    SaveTmpFile(channelName, tmpNameOnServer, content);
                    this.SaveFileToRemoteClient(FilePath, tmpNameOnServer);
                    File.Delete(tmpNameOnServer);
                }
                else if (FilePath.Contains(":\\"))
                {
                    // A FilePath containing :\ is taken as an absolute client path. It is written
                    // and then opened through ExecuteFile without an application, unless content
                    // is exactly the literal compared here, in which case nothing is saved.
                    if (content != "(wynik pusty)")
                    {
                        var tmpNameOnServer = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                        SaveTmpFile(channelName, tmpNameOnServer, content);
                        this.SaveFileToRemoteClient(FilePath, tmpNameOnServer);
                        this.ExecuteFile(FilePath);
                        File.Delete(tmpNameOnServer);
                    }
                }
                else
                {
                    // In this branch FilePath serves as the extension in the save dialog filter,
                    // and appPath, which is empty here, as the starting name. For FilePath .csv
                    // the filter becomes Pliki (*.csv)|*.csv.
                    string tmpNameOnServer = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                    SaveTmpFile(channelName, tmpNameOnServer, content);


                    string saveLocation = appPath;
                    if (ShowSaveFileDialog(ref saveLocation, string.Format("Pliki (*{0})|*{0}", FilePath)) == DialogResult.OK)
                    {

                        // The file is saved and opened only when the dialog returns OK. The server
                        // temp file is deleted in both cases.
                        this.SaveFileToRemoteClient(saveLocation, tmpNameOnServer);
                        this.ExecuteFile(saveLocation);
                    }

                    File.Delete(tmpNameOnServer);
                }
            }

        }

        /// <summary>
        /// Writes content to a new server file, with the byte format chosen by channelName.
        /// </summary>
        private void SaveTmpFile(string channelName, string tmpNameOnServer, string content)
        {

            using (FileStream fs = new FileStream(tmpNameOnServer, FileMode.Create))
            {
                if (channelName.Equals("appb"))
                {
                    // For appb the content is hex text, two digits per byte, so 4F4B writes the
                    // bytes 0x4F and 0x4B. An odd length makes the last Substring throw
                    // ArgumentOutOfRangeException, and a non-hex digit makes ToInt32 throw
                    // FormatException.
                    for (int i = 0; i < content.Length; i += 2)
                    {
                        fs.WriteByte((byte)System.Convert.ToInt32(content.Substring(i, 2), 16));
                    }
                }
                else
                {
                    // Any other channel writes the text in the windows-1250 code page. Converting
                    // from the UTF-8 bytes gives the same bytes as encoding the string directly,
                    // and characters without a mapping are handled by that encoding's fallback.
                    byte[] srcBytes = System.Text.Encoding.UTF8.GetBytes(content);
                    foreach (byte convertedByte in System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.GetEncoding("windows-1250"), srcBytes))
                    {
                        fs.WriteByte(convertedByte);
                    }
                }
                fs.Close();
            }
        }

        #endregion

        #region bank integration

        /// <summary>
        /// The cdc methods and the bnkService methods that have an out RemoteClientFileName share
        /// one pattern. The string argument or id is sent as the data, the first reply field must
        /// be the command name plus ok, and the second field is returned as a client path. On
        /// failure only the first field becomes the message of a plain Exception, and anything
        /// after the first '|' is dropped.
        /// </summary>
        public void cdcDomesticTransfer(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.cdcDomesticTransfer, LocalFile);
            if (FileCommand.cdcDomesticTransfer.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            // The reply is split again here. An ok reply with no second field passes the status
            // check and then throws IndexOutOfRangeException.
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        /// <summary>
        /// For example, the reply cdcForeignTransferok|C:\Temp\res.xml sets RemoteClientFileName to
        /// C:\Temp\res.xml.
        /// </summary>
        public void cdcForeignTransfer(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.cdcForeignTransfer, LocalFile);
            if (FileCommand.cdcForeignTransfer.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void cdcSEPATransfer(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.cdcSEPATransfer, LocalFile);
            if (FileCommand.cdcSEPATransfer.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void cdcGetPaymentStatusReport(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.cdcGetPaymentStatusReport, LocalFile);
            if (FileCommand.cdcGetPaymentStatusReport.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void cdcGetStatement(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.cdcGetStatement, LocalFile);
            if (FileCommand.cdcGetStatement.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void cdcGetAccountReport(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.cdcGetAccountReport, LocalFile);
            if (FileCommand.cdcGetAccountReport.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void cdcGetAccountBalance(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.cdcGetAccountBalance, LocalFile);
            if (FileCommand.cdcGetAccountBalance.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }



        /// <summary>
        /// Unlike the neighbouring bank calls, the status here is the bare command name and the
        /// answer is the second field read as a number, where nonzero means logged in. The service
        /// id is sent as decimal text.
        /// </summary>
        public bool bnkServiceIsLoggedIn(int _bnkServiceID)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceIsLoggedIn, _bnkServiceID.ToString());
            string[] results = result.Split(new char[] { '|' });
            if (results[0] != FileCommand.bnkServiceIsLoggedIn.ToString())
            {
                throw new ApplicationException(result);
            }

            return int.Parse(results[1]) != 0;
        }

        public void bnkServiceLogIn(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceLogIn, LocalFile);
            if (FileCommand.bnkServiceLogIn.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void bnkServiceLogOut(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceLogOut, LocalFile);
            if (FileCommand.bnkServiceLogOut.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        /// <summary>
        /// Sends only the numeric service id rather than a path. The second reply field is still
        /// returned as a client path.
        /// </summary>
        public void bnkServiceLogOutNoParam(out string RemoteClientFileName, int _bnkServiceID)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceLogOutNoParam, _bnkServiceID.ToString());
            if (FileCommand.bnkServiceLogOutNoParam.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }


        /// <summary>
        /// The LocalFile text is sent unchanged. The reply
        /// bnkServiceSignPaymentsWithCertificateok|C:\Temp\r.xml yields C:\Temp\r.xml.
        /// </summary>
        public void bnkServiceSignPaymentsWithCertificate(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceSignPaymentsWithCertificate, LocalFile);
            if (FileCommand.bnkServiceSignPaymentsWithCertificate.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void bnkServiceSendPayments(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceSendPayments, LocalFile);
            if (FileCommand.bnkServiceSendPayments.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void bnkServiceAuthorizePaymentsByToken(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceAuthorizePaymentsByToken, LocalFile);
            if (FileCommand.bnkServiceAuthorizePaymentsByToken.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void bnkServiceGetPaymentsStatusReport(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceGetPaymentsStatusReport, LocalFile);
            if (FileCommand.bnkServiceGetPaymentsStatusReport.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void bnkServiceGetAccounts(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceGetAccounts, LocalFile);
            if (FileCommand.bnkServiceGetAccounts.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void bnkServiceGetAccountsHistory(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceGetAccountsHistory, LocalFile);
            if (FileCommand.bnkServiceGetAccountsHistory.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void bnkServiceGetAccountsStatements(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceGetAccountsStatements, LocalFile);
            if (FileCommand.bnkServiceGetAccountsStatements.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void bnkServiceSavePaymentsToXml(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceSavePaymentsToXml, LocalFile);
            if (FileCommand.bnkServiceSavePaymentsToXml.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void bnkServiceGetPaymentsHash(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceGetPaymentsHash, LocalFile);
            if (FileCommand.bnkServiceGetPaymentsHash.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void bnkServiceInitInteractivePaymentsAuthorization(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceInitInteractivePaymentsAuthorization, LocalFile);
            if (FileCommand.bnkServiceInitInteractivePaymentsAuthorization.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void bnkServiceCompleteInteractivePaymentsAuthorization(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceCompleteInteractivePaymentsAuthorization, LocalFile);
            if (FileCommand.bnkServiceCompleteInteractivePaymentsAuthorization.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        public void bnkServiceGetTransactionsConfirmation(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceGetTransactionsConfirmation, LocalFile);
            if (FileCommand.bnkServiceGetTransactionsConfirmation.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        /// <summary>
        /// Santander - utworzenie żądania certyfikatu w magazynie zawierającym aplikacje uruchomione w ramach sesji u klienta
        /// </summary>
        /// <param name="sslCsrFileSpec">ścieżka do pliku, pod którym zostanie zapisane żądanie certyfikatu (wynik)</param>
        /// <param name="companyNIK">NIK (identyfikator klienta) - wypełniany w polu OU (organizational unit) pliku *.csr (wynik)</param>
        public void bnkServiceSantanderCreateTransportCerificateRequest(string sslCsrFileSpec, string companyNIK)
        {
            // Sends csrPath|companyNIK and reads no output value. Only the status field is
            // checked, and a failure message carries just that field.
            string[] results = this.RemoteRequestClientCommand(FileCommand.bnkServiceSantanderCreateTransportCerificateRequest, sslCsrFileSpec + "|" + companyNIK).Split(new char[] { '|' });
            if (results[0] != FileCommand.bnkServiceSantanderCreateTransportCerificateRequest.ToString() + "ok")
            {
                throw new Exception(results[0]);
            }
        }

        /// <summary>
        /// Santander - akceptacja i umieszczenie w Certificate Store certyfikatu transportowego
        /// </summary>
        /// <param name="certAlias">alias, pod którym certyfikat zostanie umieszczony w magazynie systemowym Windows</param>
        /// <param name="sslCertPemFileFromBank">plik <i>cert.pem</i> otrzymany od banku (wejście)</param>
        /// <param name="companyNIK">NIK (identyfikator klienta) - wypełniany w polu OU (organizational unit) pliku *.csr (wejście)</param>
        /// <returns>Thumbprint certyfikatu</returns>
        public string bnkServiceSantanderAcceptAndAddToStoreTransportCerificate(string certAlias, string sslCertPemFileFromBank, string companyNIK)
        {
            // The three inputs go out '|'-separated, and the thumbprint is returned from the
            // second reply field.
            string[] results = this.RemoteRequestClientCommand(FileCommand.bnkServiceSantanderAcceptAndAddToStoreTransportCerificate, certAlias + "|" + sslCertPemFileFromBank + "|" + companyNIK).Split(new char[] { '|' });
            if (results[0] != FileCommand.bnkServiceSantanderAcceptAndAddToStoreTransportCerificate.ToString() + "ok")
            {
                throw new Exception(results[0]);
            }
            return results[1];
        }

        /// <summary>
        /// Santander - utworzenie i dodanie do Certificate Store certyfikatu aplikacyjnego
        /// </summary>
        /// <param name="certAlias">alias, pod którym certyfikat zostanie umieszczony w magazynie systemowym Windows</param>
        /// <param name="appCertCerFileToSave">plik <i>application_cert.cer</i> gdzie będzie zapisany certyfikat w formacie DER - natywny format dla systemu Windows (wyjście)</param>
        /// <param name="companyNIK">NIK (identyfikator klienta) - wypełniany w polu OU (organizational unit) pliku *.csr (wejście)</param>
        /// <returns>Thumbprint certyfikatu</returns>
        public string bnkServiceSantanderCreateAndAddToStoreApplicationCerificate(string certAlias, string appCertCerFileToSave, string companyNIK)
        {
            // Same request shape as the method above. The second field is read without a length
            // check, so an ok reply that lacks it throws IndexOutOfRangeException.
            string[] results = this.RemoteRequestClientCommand(FileCommand.bnkServiceSantanderCreateAndAddToStoreApplicationCerificate, certAlias + "|" + appCertCerFileToSave + "|" + companyNIK).Split(new char[] { '|' });
            if (results[0] != FileCommand.bnkServiceSantanderCreateAndAddToStoreApplicationCerificate.ToString() + "ok")
            {
                throw new Exception(results[0]);
            }
            return results[1];
        }

        /// <summary>
        /// Pobranie listy certyfikatów z karty kryptograficznej w PKO
        /// </summary>
        /// <param name="_saveLogFiles">czy zachować pliki diagnostyczne</param>
        /// <param name="_logFilesFolder">folder, gdzie umieścić pliki diagnostyczne</param>
        /// <returns>Lista certyfikatów</returns>
        public X509Certificate2[] bnkServicePKOBPGetCertificatesFromCryptographicCard(int _saveLogFiles, string _logFilesFolder, bool skipTechnicalCertificates)
        {
            // string.Format renders the bool as True or False, so the data looks like
            // 1|C:\Logs|True. The int flag is sent as decimal text.
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServicePKOBPGetCertificatesFromCryptographicCard, string.Format("{0}|{1}|{2}", _saveLogFiles.ToString(), _logFilesFolder, skipTechnicalCertificates));
            if (FileCommand.bnkServicePKOBPGetCertificatesFromCryptographicCard.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }

            // Taking the substring after the first '|' keeps the whole rest of the reply as the
            // client path, rather than only the second split field.
            string xmlFileOnClient = result.Substring(result.IndexOf('|') + 1);

            // The downloaded list goes into a GUID-named .xml file in the server temp folder,
            // which the finally block deletes.
            string tempFileOnServer = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xml");
            try
            {
                this.UploadFileFromRemoteClient(xmlFileOnClient, tempFileOnServer);
                // The XML is deserialized into ListOfCertificatesData. A StreamReader opened on a
                // path honours a byte order mark when one is present and otherwise reads UTF-8.
                var serializer = new XmlSerializer(typeof(ListOfCertificatesData));
                using (StreamReader xmlStream = new StreamReader(tempFileOnServer))
                {
                    // Each entry's raw bytes are rebuilt into an X509Certificate2, and the
                    // friendly name is set from the entry. A list with no entries reads as null.
                    return (((ListOfCertificatesData)serializer.Deserialize(xmlStream)).Certificates ?? new CertificateData[0]).Select(cert => cert.ToCertificate()).ToArray();
                }
            }
            finally
            {
                // Errors during cleanup are swallowed, so they never replace the result or the
                // exception from the try block. Both deletions are attempted even when the
                // download failed.
                try { this.DeleteFile(xmlFileOnClient); } catch { }
                try { System.IO.File.Delete(tempFileOnServer); } catch { }
            }
        }

        /// <summary>
        /// Wyświetlenie informacji o certyfikacie na karcie kryptograficznej PKO
        /// </summary>
        /// <param name="_certThumbprint">Thumbprint certyfikatu</param>
        /// <param name="_saveLogFiles">czy zachować pliki diagnostyczne</param>
        /// <param name="_logFilesFolder">folder, gdzie umieścić pliki diagnostyczne</param>
        public void bnkServicePKOBPViewCertificateOnCryptographicCard(string _certThumbprint, int _saveLogFiles, string _logFilesFolder)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServicePKOBPViewCertificateOnCryptographicCard, _certThumbprint + "|" + _saveLogFiles.ToString() + "|" + _logFilesFolder);
            string[] results = result.Split(new char[] { '|' });
            // Both ok and notfound count as success and nothing is returned, so this call does not
            // tell the caller whether the certificate was found.
            if (results[0] != FileCommand.certificate_select_with_params_ok.ToString() && results[0] != FileCommand.certificate_select_with_params_notfound.ToString())
            {
                throw new ApplicationException(result);
            }
        }

        /// <summary>
        /// PKO - pobranie oświadczenia o podpisie kwalifikowanym
        /// </summary>
        /// <param name="RemoteClientFileName">Ścieżka pliku z oświadczeniem na kliencie.</param>
        /// <param name="LocalFile">Ścieżka, gdzie mamy wstawić wynikowy plik z oświadczeniem.</param>
        public void bnkServicePKOBPGetSignatureStatementDeclaration(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServicePKOBPGetSignatureStatementDeclaration, LocalFile);
            if (FileCommand.bnkServicePKOBPGetSignatureStatementDeclaration.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        /// <summary>
        /// Odnowienie tokena sesji
        /// </summary>
        /// <param name="RemoteClientFileName">Pusta wartość</param>
        /// <param name="LocalFile">Pusta wartość.</param>
        public void bnkServiceRenewSessionToken(out string RemoteClientFileName, string LocalFile)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.bnkServiceRenewSessionToken, LocalFile);
            if (FileCommand.bnkServiceRenewSessionToken.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
            RemoteClientFileName = result.Split(new char[] { '|' })[1];
        }

        /// <summary>
        /// On failure only the status field becomes the exception message, as in the other SAF
        /// commands.
        /// </summary>
        public void SAFStorage(string JPKWebServiceAddress, string jpkPath)
        {
            // The address and path are sent as address;path, and nothing is returned on success.
            string result = this.RemoteRequestClientCommand(FileCommand.safstorage, JPKWebServiceAddress + ";" + jpkPath);
            if (FileCommand.safstorage.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }
        }

        /// <summary>
        /// The reference number is sent unchanged. The ok reply names a client file holding the
        /// status response. That file is downloaded to a GUID-named .res file, decoded as UTF-16
        /// and returned after both copies are deleted.
        /// </summary>
        public string SAFStorageCheckStatus(string refNumber)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.safstoragecheckstatus, refNumber);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.safstoragecheckstatus.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            string resultsFile = results[1];
            string tempFileOnServer = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".res");
            UploadFileFromRemoteClient(resultsFile, tempFileOnServer);
            string response = "";
            using (FileStream fs = File.Open(tempFileOnServer, FileMode.OpenOrCreate, FileAccess.Read))
            {
                byte[] fContent = new byte[fs.Length];
                fs.Read(fContent, 0, fContent.Length);
                fs.Close();

                response = System.Text.Encoding.Unicode.GetString(fContent);
            }

            DeleteFile(resultsFile);
            File.Delete(tempFileOnServer);
            return response;
        }

        public void SAFStorageSetProxyUser(string userName, string password)
        {
            // This setter and the other SAFStorageSet calls below keep the reply in a local but do
            // not inspect it, so they do not throw on a non-ok status.
            string result = this.RemoteRequestClientCommand(FileCommand.safstorageproxyuser, userName + ";" + password);
        }

        public void SAFStorageSetProxyServerSettings(string address, string port)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.safstorageproxyserversettings, address + ";" + port);
        }

        public void SAFStorageSetRememberCertificate(bool remember)
        {
            // The flag is sent as 1 or 0.
            string result = this.RemoteRequestClientCommand(FileCommand.safstoragesetremembercertificate, remember ? "1" : "0");
        }

        /// <summary>
        /// Packs the request into an XML description instead of the command text. The given strings
        /// become file elements under fileToUpload, followed by docType, apiVersion and the Base64
        /// public key, all inside info. The description is written to a server temp file and copied
        /// to the client, and only its client path travels with the command. The reply names a
        /// client result file, which is pulled back, decoded as UTF-16 and returned.
        /// </summary>
        public string SAFStorageUploadFiles(string[] fileToUpload, string docType, string apiVersion, byte[] PublicKey)
        {
            // The strings are added verbatim as element text, and no files are transferred for
            // them in this method.
            XElement fileXmlToSend = new XElement("fileToUpload");
            foreach (string _fileToUpload in fileToUpload)
            {
                fileXmlToSend.Add(new XElement("file", _fileToUpload));
            }

            // Convert.ToBase64String throws ArgumentNullException for a null key, before anything
            // is sent.
            XElement infoXml = new XElement("info",
                fileXmlToSend,
                new XElement("docType", docType),
                new XElement("apiVersion", apiVersion),
                new XElement("PublicKey", Convert.ToBase64String(PublicKey)));

            string tempGuid1 = Guid.NewGuid().ToString();
            string tempFileOnServer = Path.Combine(Path.GetTempPath(), tempGuid1 + ".data");
            // This name is only a starting value. SaveTempFileToRemoteClient replaces it through
            // its out parameter with the path the client reports.
            string tempFileOnClient = tempGuid1 + ".data";
            using (FileStream fs = File.Open(tempFileOnServer, FileMode.OpenOrCreate, FileAccess.Write))
            {
                // Encoding.GetBytes writes no byte order mark, so the client receives bare UTF-16
                // little-endian text.
                byte[] data = System.Text.Encoding.Unicode.GetBytes(infoXml.ToString());
                fs.Write(data, 0, data.Length);
                fs.Flush();
                fs.Close();
            }
            SaveTempFileToRemoteClient(out tempFileOnClient, tempFileOnServer);

            string result = this.RemoteRequestClientCommand(FileCommand.safstorageuploadfiles, tempFileOnClient);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.safstorageuploadfiles.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            string resultsFile = results[1];
            string tempFileOnServer2 = Path.Combine(Path.GetTempPath(), tempGuid1 + ".res");
            UploadFileFromRemoteClient(resultsFile, tempFileOnServer2);
            string response = "";
            using (FileStream fs = File.Open(tempFileOnServer2, FileMode.OpenOrCreate, FileAccess.Read))
            {
                byte[] fContent = new byte[fs.Length];
                fs.Read(fContent, 0, fContent.Length);
                fs.Close();

                response = System.Text.Encoding.Unicode.GetString(fContent);
            }

            // Cleanup runs only when the call succeeds: DeleteFile removes both client files, then
            // File.Delete removes both server temp files.
            DeleteFile(tempFileOnClient);
            DeleteFile(resultsFile);
            File.Delete(tempFileOnServer);
            File.Delete(tempFileOnServer2);

            return response;
        }

        /// <summary>
        /// Unlike SAFStorageUploadFiles, each string in dataArray is content. It is written as
        /// UTF-16 to its own GUID-named .arg file and copied to the client, and those client paths
        /// fill the file list. The result file is returned as raw bytes, not decoded text.
        /// </summary>
        public byte[] SAFStoragePrepareMetadata(string[] dataArray, string docType, string apiVersion, byte[] PublicKey)
        {
            var tempFileOnServerArr = new List<string>();
            var tempFileOnClientArr = new List<string>();
            foreach (var data in dataArray)
            {
                string tempGuidDStr = Guid.NewGuid().ToString();
                string tempFileOnServerD = Path.Combine(Path.GetTempPath(), tempGuidDStr + ".arg");
                string tempFileOnClientD = null;
                using (FileStream fs = File.Open(tempFileOnServerD, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    byte[] dataD = System.Text.Encoding.Unicode.GetBytes(data);
                    fs.Write(dataD, 0, dataD.Length);
                    fs.Flush();
                    fs.Close();
                }
                SaveTempFileToRemoteClient(out tempFileOnClientD, tempFileOnServerD);
                tempFileOnServerArr.Add(tempFileOnServerD);
                // The server and client lists grow in step, so every temp file created in the loop
                // can be deleted on both sides at the end.
                tempFileOnClientArr.Add(tempFileOnClientD);
            }

            XElement fileXmlToSend = new XElement("fileToUpload");
            foreach (string fileOnClient in tempFileOnClientArr)
            {
                fileXmlToSend.Add(new XElement("file", fileOnClient));
            }

            XElement infoXml = new XElement("info",
                fileXmlToSend,
                new XElement("docType", docType),
                new XElement("apiVersion", apiVersion),
                new XElement("PublicKey", Convert.ToBase64String(PublicKey)));

            Guid tempGuid1 = Guid.NewGuid();
            string tempGuid1Str = tempGuid1.ToString();
            string tempFileOnServer = Path.Combine(Path.GetTempPath(), tempGuid1Str + ".data");
            string tempFileOnClient = tempGuid1Str + ".data";
            using (FileStream fs = File.Open(tempFileOnServer, FileMode.OpenOrCreate, FileAccess.Write))
            {
                byte[] data = System.Text.Encoding.Unicode.GetBytes(infoXml.ToString());
                fs.Write(data, 0, data.Length);
                fs.Flush();
                fs.Close();
            }
            SaveTempFileToRemoteClient(out tempFileOnClient, tempFileOnServer);

            string result = this.RemoteRequestClientCommand(FileCommand.safstoragepreparemetadata, tempFileOnClient);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.safstoragepreparemetadata.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            string resultsFile = results[1];
            // tempGuid1 is a Guid here. String concatenation calls its ToString, so the .res name
            // carries the same GUID as the .data name.
            string tempFileOnServer2 = Path.Combine(Path.GetTempPath(), tempGuid1 + ".res");
            UploadFileFromRemoteClient(resultsFile, tempFileOnServer2);
            byte[] response;
            using (FileStream fs = File.Open(tempFileOnServer2, FileMode.OpenOrCreate, FileAccess.Read))
            {
                response = new byte[fs.Length];
                fs.Read(response, 0, response.Length);
                fs.Close();
            }

            DeleteFile(tempFileOnClient);
            DeleteFile(resultsFile);
            File.Delete(tempFileOnServer);
            File.Delete(tempFileOnServer2);
            // The per-item temp files are removed after the shared ones, first on the client and
            // then on the server.
            foreach (string tf in tempFileOnClientArr)
            {
                DeleteFile(tf);
            }
            foreach (var ts in tempFileOnServerArr)
            {
                File.Delete(ts);
            }
            return response;
        }

        /// <summary>
        /// Same as SAFStoragePrepareMetadata except for the command sent,
        /// safstoragepreparemetadatafromcontent. The request layout, result handling and cleanup
        /// are identical.
        /// </summary>
        public byte[] SAFStoragePrepareMetadataFromContent(string[] dataArray, string docType, string apiVersion, byte[] PublicKey)
        {
            var tempFileOnServerArr = new List<string>();
            var tempFileOnClientArr = new List<string>();
            foreach (var data in dataArray)
            {
                string tempGuidDStr = Guid.NewGuid().ToString();
                string tempFileOnServerD = Path.Combine(Path.GetTempPath(), tempGuidDStr + ".arg");
                string tempFileOnClientD = null;
                using (FileStream fs = File.Open(tempFileOnServerD, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    byte[] dataD = System.Text.Encoding.Unicode.GetBytes(data);
                    fs.Write(dataD, 0, dataD.Length);
                    fs.Flush();
                    fs.Close();
                }
                SaveTempFileToRemoteClient(out tempFileOnClientD, tempFileOnServerD);
                tempFileOnServerArr.Add(tempFileOnServerD);
                tempFileOnClientArr.Add(tempFileOnClientD);
            }

            XElement fileXmlToSend = new XElement("fileToUpload");
            foreach (string fileOnClient in tempFileOnClientArr)
            {
                fileXmlToSend.Add(new XElement("file", fileOnClient));
            }

            XElement infoXml = new XElement("info",
                fileXmlToSend,
                new XElement("docType", docType),
                new XElement("apiVersion", apiVersion),
                new XElement("PublicKey", Convert.ToBase64String(PublicKey)));

            Guid tempGuid1 = Guid.NewGuid();
            string tempGuid1Str = tempGuid1.ToString();
            string tempFileOnServer = Path.Combine(Path.GetTempPath(), tempGuid1Str + ".data");
            string tempFileOnClient = tempGuid1Str + ".data";
            using (FileStream fs = File.Open(tempFileOnServer, FileMode.OpenOrCreate, FileAccess.Write))
            {
                byte[] data = System.Text.Encoding.Unicode.GetBytes(infoXml.ToString());
                fs.Write(data, 0, data.Length);
                fs.Flush();
                fs.Close();
            }
            SaveTempFileToRemoteClient(out tempFileOnClient, tempFileOnServer);

            string result = this.RemoteRequestClientCommand(FileCommand.safstoragepreparemetadatafromcontent, tempFileOnClient);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.safstoragepreparemetadatafromcontent.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            string resultsFile = results[1];
            string tempFileOnServer2 = Path.Combine(Path.GetTempPath(), tempGuid1 + ".res");
            UploadFileFromRemoteClient(resultsFile, tempFileOnServer2);
            byte[] response;
            using (FileStream fs = File.Open(tempFileOnServer2, FileMode.OpenOrCreate, FileAccess.Read))
            {
                response = new byte[fs.Length];
                fs.Read(response, 0, response.Length);
                fs.Close();
            }

            DeleteFile(tempFileOnClient);
            DeleteFile(resultsFile);
            File.Delete(tempFileOnServer);
            File.Delete(tempFileOnServer2);
            foreach (string tf in tempFileOnClientArr)
            {
                DeleteFile(tf);
            }
            foreach (var ts in tempFileOnServerArr)
            {
                File.Delete(ts);
            }
            return response;
        }

        /// <summary>
        /// Writes data with File.WriteAllText in UTF-16. Unlike the GetBytes writes elsewhere in
        /// this class, this places a byte order mark at the start of the file. The file is copied
        /// to the client and its path is sent with safstorageuploadsignedfiles.
        /// </summary>
        public string SAFStorageUploadSignedFiles(string data)
        {
            string tempGuidD = Guid.NewGuid().ToString();
            string tempFileOnServerD = Path.Combine(Path.GetTempPath(), tempGuidD + ".src");
            File.WriteAllText(tempFileOnServerD, data, System.Text.Encoding.Unicode);

            string tempFileOnClientD = null;
            SaveTempFileToRemoteClient(out tempFileOnClientD, tempFileOnServerD);

            string result = this.RemoteRequestClientCommand(FileCommand.safstorageuploadsignedfiles, tempFileOnClientD);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.safstorageuploadsignedfiles.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }


            string resultsFile = results[1];
            string tempFileOnServer2 = Path.Combine(Path.GetTempPath(), tempGuidD + ".res");
            UploadFileFromRemoteClient(resultsFile, tempFileOnServer2);
            string response = "";
            using (FileStream fs = File.Open(tempFileOnServer2, FileMode.OpenOrCreate, FileAccess.Read))
            {
                byte[] fContent = new byte[fs.Length];
                fs.Read(fContent, 0, fContent.Length);
                fs.Close();

                response = System.Text.Encoding.Unicode.GetString(fContent);
            }

            // The result file and the source file are deleted on both sides. One GUID names both
            // the .src and the .res server files.
            DeleteFile(resultsFile);
            File.Delete(tempFileOnServer2);

            DeleteFile(tempFileOnClientD);
            File.Delete(tempFileOnServerD);

            return response;
        }

        /// <summary>
        /// Writes a string as UTF-16 in slices of at most maxPart characters, so a very large
        /// string never needs one byte array of its whole encoded size. Strings of up to maxPart
        /// characters are written in a single call.
        /// </summary>
        private void WriteToFile(FileStream fs, string data, int maxPart = 10000000)
        {
            if (data.Length <= maxPart)
            {
                byte[] f = System.Text.Encoding.Unicode.GetBytes(data);
                fs.Write(f, 0, f.Length);
                return;
            }

            // Approximates the byte size of each single character.
            int charSize = System.Text.Encoding.Unicode.GetByteCount(data) / data.Length;

            // Caches the string length.
            int strLength = data.Length;

            // Tracks the total amount of bytes written to the file.
            int bytesWritten = 0;

            // Reserves a reusable byte buffer, with an initial (over)estimated size.
            byte[] buffer = new byte[maxPart * charSize];

            // Example with 25,000,000 characters and the default maxPart of 10,000,000. charSize
            // is 2 (50,000,000 bytes over 25,000,000 characters), so the buffer holds 20,000,000
            // bytes. The loop encodes slices starting at 0, 10,000,000 and 20,000,000, of 10, 10
            // and 5 million characters.
            for (int i = 0; i < strLength; i += maxPart)
            {
                // Computes the actual size of the chunk, considering the remaining chars.
                int currentMaxParts = maxPart;
                // The modulo is reached only when a full slice would run past the end, so it is
                // never zero. A length that is an exact multiple of maxPart ends with a full slice
                // instead.
                if (i + currentMaxParts > strLength)
                    currentMaxParts = strLength % maxPart;

                // Obtains the exact amount of bytes that will be necessary to store the characters.
                int currentChunkSize = System.Text.Encoding.Unicode.GetBytes(data, i, currentMaxParts, buffer, 0);
                // Only the bytes produced for this slice are written. The buffer may still hold
                // older bytes beyond currentChunkSize from an earlier, longer slice.
                fs.Write(buffer, 0, currentChunkSize);
                bytesWritten += currentChunkSize;
            }
            buffer = null;
        }

        /// <summary>
        /// Takes paths of files that already exist on the server and copies each one to a client
        /// temp file. The client paths go under fileContentToUpload, together with docType,
        /// apiVersion, the public key and AuthData in Base64. The description is sent with the same
        /// safstorageuploadfilescontent command that SAFStorageUploadFilesContent uses.
        /// </summary>
        public string SAFStorageUploadExistingFiles(string[] fileNamesToUpload, string docType, string apiVersion, byte[] PublicKey, byte[] authData)
        {
            var tempFileOnServerArr = new List<string>();
            var tempFileOnClientArr = new List<string>();
            foreach (var fileName in fileNamesToUpload)
            {
                string tempFileOnClientD = null;
                SaveTempFileToRemoteClient(out tempFileOnClientD, fileName);
                // The caller's own file paths are recorded in the server list, but that list is
                // never used for deletion below. Only the client copies are deleted.
                tempFileOnServerArr.Add(fileName);
                tempFileOnClientArr.Add(tempFileOnClientD);
            }

            XElement fileXmlToSend = new XElement("fileContentToUpload");
            foreach (string fileOnClient in tempFileOnClientArr)
            {
                fileXmlToSend.Add(new XElement("file", fileOnClient));
            }

            XElement infoXml = new XElement("info",
                fileXmlToSend,
                new XElement("docType", docType),
                new XElement("apiVersion", apiVersion),
                new XElement("PublicKey", Convert.ToBase64String(PublicKey)),
                new XElement("AuthData", Convert.ToBase64String(authData)));

            string tempGuid1 = Guid.NewGuid().ToString();
            string tempFileOnServer = Path.Combine(Path.GetTempPath(), tempGuid1 + ".data");
            string tempFileOnClient = tempGuid1 + ".data";
            using (FileStream fs = File.Open(tempFileOnServer, FileMode.OpenOrCreate, FileAccess.Write))
            {
                byte[] f = System.Text.Encoding.Unicode.GetBytes(infoXml.ToString());
                fs.Write(f, 0, f.Length);
                fs.Flush();
                fs.Close();
            }
            SaveTempFileToRemoteClient(out tempFileOnClient, tempFileOnServer);

            string result = this.RemoteRequestClientCommand(FileCommand.safstorageuploadfilescontent, tempFileOnClient);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.safstorageuploadfilescontent.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            string resultsFile = results[1];

            string tempFileOnServer2 = Path.Combine(Path.GetTempPath(), tempGuid1 + ".res");

            this.UploadFileFromRemoteClient(resultsFile, tempFileOnServer2);
            string response = "";
            using (FileStream fs = File.Open(tempFileOnServer2, FileMode.OpenOrCreate, FileAccess.Read))
            {
                byte[] fContent = new byte[fs.Length];
                fs.Read(fContent, 0, fContent.Length);
                fs.Close();

                response = System.Text.Encoding.Unicode.GetString(fContent);
            }

            this.DeleteFile(tempFileOnClient);
            this.DeleteFile(resultsFile);
            File.Delete(tempFileOnServer);
            File.Delete(tempFileOnServer2);
            foreach (var tf in tempFileOnClientArr)
            {
                this.DeleteFile(tf);
            }
            return response;
        }

        /// <summary>
        /// Writes each content string through WriteToFile, so strings longer than ten million
        /// characters are encoded in slices. After that it follows the same path as
        /// SAFStorageUploadExistingFiles.
        /// </summary>
        public string SAFStorageUploadFilesContent(string[] filesContentToUpload, string docType, string apiVersion, byte[] PublicKey, byte[] authData)
        {
            var tempFileOnServerArr = new List<string>();
            var tempFileOnClientArr = new List<string>();
            foreach (var content in filesContentToUpload)
            {
                string tempGuidDStr = Guid.NewGuid().ToString();
                string tempFileOnServerD = Path.Combine(Path.GetTempPath(), tempGuidDStr + ".arg");
                string tempFileOnClientD = null;
                using (FileStream fs = File.Open(tempFileOnServerD, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    WriteToFile(fs, content);
                    fs.Flush();
                    fs.Close();
                }
                SaveTempFileToRemoteClient(out tempFileOnClientD, tempFileOnServerD);
                tempFileOnServerArr.Add(tempFileOnServerD);
                tempFileOnClientArr.Add(tempFileOnClientD);
            }

            XElement fileXmlToSend = new XElement("fileContentToUpload");
            foreach (string fileOnClient in tempFileOnClientArr)
            {
                fileXmlToSend.Add(new XElement("file", fileOnClient));
            }

            XElement infoXml = new XElement("info",
                fileXmlToSend,
                new XElement("docType", docType),
                new XElement("apiVersion", apiVersion),
                new XElement("PublicKey", Convert.ToBase64String(PublicKey)),
                new XElement("AuthData", Convert.ToBase64String(authData)));

            Guid tempGuid1 = Guid.NewGuid();
            string tempGuid1Str = tempGuid1.ToString();
            string tempFileOnServer = Path.Combine(Path.GetTempPath(), tempGuid1Str + ".data");
            string tempFileOnClient = tempGuid1Str + ".data";
            using (FileStream fs = File.Open(tempFileOnServer, FileMode.OpenOrCreate, FileAccess.Write))
            {
                byte[] f = System.Text.Encoding.Unicode.GetBytes(infoXml.ToString());
                fs.Write(f, 0, f.Length);
                fs.Flush();
                fs.Close();
            }
            SaveTempFileToRemoteClient(out tempFileOnClient, tempFileOnServer);

            string result = this.RemoteRequestClientCommand(FileCommand.safstorageuploadfilescontent, tempFileOnClient);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.safstorageuploadfilescontent.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            string resultsFile = results[1];

            string tempFileOnServer2 = Path.Combine(Path.GetTempPath(), tempGuid1 + ".res");

            this.UploadFileFromRemoteClient(resultsFile, tempFileOnServer2);
            string response = "";
            using (FileStream fs = File.Open(tempFileOnServer2, FileMode.OpenOrCreate, FileAccess.Read))
            {
                byte[] fContent = new byte[fs.Length];
                fs.Read(fContent, 0, fContent.Length);
                fs.Close();

                response = System.Text.Encoding.Unicode.GetString(fContent);
            }

            this.DeleteFile(tempFileOnClient);
            this.DeleteFile(resultsFile);
            File.Delete(tempFileOnServer);
            File.Delete(tempFileOnServer2);
            foreach (string tf in tempFileOnClientArr)
            {
                this.DeleteFile(tf);
            }
            foreach (var ts in tempFileOnServerArr)
            {
                File.Delete(ts);
            }
            return response;
        }

        public string SAFStorageUploadFilesContent(string[] filesContentToUpload, string docType, string apiVersion, byte[] PublicKey)
        {
            // An empty authData array produces an empty AuthData element, because Base64 of zero
            // bytes is an empty string.
            return this.SAFStorageUploadFilesContent(filesContentToUpload, docType, apiVersion, PublicKey, new byte[] { });
        }

        public string SAFStorageUploadExistingFiles(string[] fileNamesToUpload, string docType, string apiVersion, byte[] PublicKey)
        {
            // The existing-files form gets the same default of an empty AuthData element.
            return this.SAFStorageUploadExistingFiles(fileNamesToUpload, docType, apiVersion, PublicKey, new byte[] { });
        }

        public void SAFStorageSetRequestUrl(string requestUrl)
        {
            // The URL is sent unchanged and, as with the proxy setters, the reply is not
            // inspected.
            string result = this.RemoteRequestClientCommand(FileCommand.safstoragesetrequesturl, requestUrl);
        }

        /// <summary>
        /// Both XML strings are treated as content. Each is written as UTF-16 to a GUID-named .arg
        /// file and copied to the client, micro first and document second. The info description
        /// holds only the file list, with no docType, apiVersion or key.
        /// </summary>
        public string SAFStorageUploadJPKMicro(string jpkMicroXml, string jpkDocXml)
        {
            string[] fileArr = { jpkMicroXml, jpkDocXml };
            var tempFileOnServerArr = new List<string>();
            var tempFileOnClientArr = new List<string>();
            foreach (var fileName in fileArr)
            {
                string tempGuidDStr = Guid.NewGuid().ToString();
                string tempFileOnServerD = Path.Combine(Path.GetTempPath(), tempGuidDStr + ".arg");
                string tempFileOnClientD = null;
                using (FileStream fs = File.Open(tempFileOnServerD, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    byte[] f = System.Text.Encoding.Unicode.GetBytes(fileName);
                    fs.Write(f, 0, f.Length);
                    fs.Flush();
                    fs.Close();
                }
                SaveTempFileToRemoteClient(out tempFileOnClientD, tempFileOnServerD);
                tempFileOnServerArr.Add(tempFileOnServerD);
                tempFileOnClientArr.Add(tempFileOnClientD);
            }

            XElement fileXmlToSend = new XElement("fileToUpload");
            foreach (string fileOnClient in tempFileOnClientArr)
            {
                fileXmlToSend.Add(new XElement("file", fileOnClient));
            }

            XElement infoXml = new XElement("info",
                fileXmlToSend
                );

            Guid tempGuid1 = Guid.NewGuid();
            string tempGuid1Str = tempGuid1.ToString();
            string tempFileOnServer = Path.Combine(Path.GetTempPath(), tempGuid1Str + ".data");
            string tempFileOnClient = tempGuid1Str + ".data";
            using (FileStream fs = File.Open(tempFileOnServer, FileMode.OpenOrCreate, FileAccess.Write))
            {
                byte[] f = System.Text.Encoding.Unicode.GetBytes(infoXml.ToString());
                fs.Write(f, 0, f.Length);
                fs.Flush();
                fs.Close();
            }
            SaveTempFileToRemoteClient(out tempFileOnClient, tempFileOnServer);

            string result = this.RemoteRequestClientCommand(FileCommand.safstorageuploadjpkmicro, tempFileOnClient);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.safstorageuploadjpkmicro.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            string resultsFile = results[1];

            string tempFileOnServer2 = Path.Combine(Path.GetTempPath(), tempGuid1 + ".res");

            this.UploadFileFromRemoteClient(resultsFile, tempFileOnServer2);
            string response = "";
            using (FileStream fs = File.Open(tempFileOnServer2, FileMode.OpenOrCreate, FileAccess.Read))
            {
                byte[] fContent = new byte[fs.Length];
                fs.Read(fContent, 0, fContent.Length);
                fs.Close();

                response = System.Text.Encoding.Unicode.GetString(fContent);
            }

            this.DeleteFile(tempFileOnClient);
            this.DeleteFile(resultsFile);
            File.Delete(tempFileOnServer);
            File.Delete(tempFileOnServer2);
            foreach (var tf in tempFileOnClientArr)
            {
                this.DeleteFile(tf);
            }
            foreach (var ts in tempFileOnServerArr)
            {
                File.Delete(ts);
            }
            return response;
        }

        public string SAFStorageCheckJPKMicroStatus(string refNumber)
        {
            // Same download-and-decode flow as SAFStorageCheckStatus, using the
            // safstoragecheckjpkmicrostatus command.
            string result = this.RemoteRequestClientCommand(FileCommand.safstoragecheckjpkmicrostatus, refNumber);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.safstoragecheckjpkmicrostatus.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            string resultsFile = results[1];
            string tempFileOnServer = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".res");
            UploadFileFromRemoteClient(resultsFile, tempFileOnServer);
            string response = "";
            using (FileStream fs = File.Open(tempFileOnServer, FileMode.OpenOrCreate, FileAccess.Read))
            {
                byte[] fContent = new byte[fs.Length];
                fs.Read(fContent, 0, fContent.Length);
                fs.Close();

                response = System.Text.Encoding.Unicode.GetString(fContent);
            }

            DeleteFile(resultsFile);
            File.Delete(tempFileOnServer);
            return response;
        }

        /// <summary>
        /// The client writes the matching names to a result file. After download and UTF-16
        /// decoding, the text is split on CRLF with empty entries removed, so a trailing newline or
        /// an empty result adds no blank entries. The text a.txt CRLF b.txt CRLF gives two names.
        /// </summary>
        public string[] GetFiles(string path, string searchPattern)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.getfiles, path + ";" + searchPattern);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.getfiles.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            string resultsFile = results[1];
            string tempFileOnServer = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".res");
            UploadFileFromRemoteClient(resultsFile, tempFileOnServer);
            string response = "";
            using (FileStream fs = File.Open(tempFileOnServer, FileMode.OpenOrCreate, FileAccess.Read))
            {
                byte[] fContent = new byte[fs.Length];
                fs.Read(fContent, 0, fContent.Length);
                fs.Close();

                response = System.Text.Encoding.Unicode.GetString(fContent);
            }

            var responseArr = response.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            DeleteFile(resultsFile);
            File.Delete(tempFileOnServer);
            return responseArr;
        }

        public void CopyFile(string clientSourcePath, string clientDestinationPath)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.copyfile, clientSourcePath + ";" + clientDestinationPath);

            // The whole reply must equal copyfileok. The thrown message is built from a resource
            // format with the two paths and does not include the client's reply.
            if (FileCommand.copyfile.ToString() + "ok" != result)
            {
                throw new Exception(string.Format(Resources.Nie_powiodlo_sie_kopiowanie_0_do_1, clientSourcePath, clientDestinationPath));
            }
        }

        /// <summary>
        /// An OK reply carries a number in its second field, which is parsed as an int and returned
        /// unchanged.
        /// </summary>
        public int KontrahentGetStatusVat(string nip)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.kontrahentgetstatusvat, nip);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.kontrahentgetstatusvat.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            return int.Parse(results[1]);
        }

        public string KontrahentGetAccountNumberStatus(string nip, string accountNumber, string todaySQL)
        {
            // Three '|' fields go out (nip, account number, todaySQL), and the second reply field
            // is returned as raw text.
            string result = this.RemoteRequestClientCommand(FileCommand.kontrahentgetaccountnumberstatus, nip + "|" + accountNumber + "|" + todaySQL);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.kontrahentgetaccountnumberstatus.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            return results[1];
        }

        public string KontrahentGetAccountsNumbers(string nip, string todaySQL, string localServerFilePath)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.kontrahentgetaccountsnumbers, nip + "|" + todaySQL);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.kontrahentgetaccountsnumbers.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            // The second reply field holds three ';' parts: active accounts, the VAT-related
            // numbers and a client file path. For
            // kontrahentgetaccountsnumbersok|A;B;C:\Temp\acc.txt the file is downloaded to
            // localServerFilePath and deleted on the client, and A;B is returned.
            string[] results2 = results[1].Split(new char[] { ';' });

            string activeAccounts = results2[0];
            string vatInACTNumbers = results2[1];

            string clientFilePath = results2[2];

            this.UploadFileFromRemoteClient(clientFilePath, localServerFilePath);
            this.DeleteFile(clientFilePath);

            return activeAccounts + ";" + vatInACTNumbers;
        }

        /// <summary>
        /// The expanded text is the second field of the client's reply. The server's own
        /// environment is not consulted.
        /// </summary>
        public string ExpandEnvironmentVariables(string param)
        {
            string result = this.RemoteRequestClientCommand(FileCommand.expandenvironmentvariables, param);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.expandenvironmentvariables.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }
            return results[1];
        }

        public int StartProcess(string processName, string processParams)
        {
            // The name and parameters are joined with '|'. The second reply field is parsed as an
            // int and returned, so startprocessok|4120 gives 4120.
            string result = this.RemoteRequestClientCommand(FileCommand.startprocess, processName + "|" + processParams);

            string[] results = result.Split(new char[] { '|' });

            if (FileCommand.startprocess.ToString() + "ok" != results[0])
            {
                throw new Exception(results[0]);
            }

            return int.Parse(results[1]);
        }

        /// <summary>
        /// Same download-and-deserialize path as the card certificate method above, but with no
        /// parameters. The ok reply carries the client path of an XML list, which becomes an
        /// X509Certificate2 array. The finally block deletes both copies of the list even when an
        /// error occurs.
        /// </summary>
        public X509Certificate2[] GetUserCertificates()
        {
            string result = this.RemoteRequestClientCommand(FileCommand.getcertificates, string.Empty);
            if (FileCommand.getcertificates.ToString() + "ok" != result.Split(new char[] { '|' })[0])
            {
                throw new Exception(result.Split(new char[] { '|' })[0]);
            }

            string xmlFileOnClient = result.Substring(result.IndexOf('|') + 1);

            string tempFileOnServer = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xml");
            try
            {
                this.UploadFileFromRemoteClient(xmlFileOnClient, tempFileOnServer);
                var serializer = new XmlSerializer(typeof(ListOfCertificatesData));
                using (StreamReader xmlStream = new StreamReader(tempFileOnServer))
                {
                    return (((ListOfCertificatesData)serializer.Deserialize(xmlStream)).Certificates ?? new CertificateData[0]).Select(cert => cert.ToCertificate()).ToArray();
                }
            }
            finally
            {
                try { this.DeleteFile(xmlFileOnClient); } catch { }
                try { System.IO.File.Delete(tempFileOnServer); } catch { }
            }
        }

        /// <summary>
        ///  Split into 2 parts, first with thumbprint input + output, second 
        ///  with output filename only. Separating request for filename saved.
        /// </summary>
        /// <param name="toSign">Filename to sign</param>
        /// <param name="thumbprint">Thumbprint for signing, out result quieried signers for multiple signers.</param>
        /// <param name="name">(output)</param>
        public void SignDetachedFile(string toSign, ref string thumbprint, out string name)
        {
            // Sends xadessigndetached|file|thumbprint. The reply
            // xadessigndetachedok|thumbprint;name overwrites thumbprint and fills name from the
            // ';'-separated second field.
            string result = this.RemoteRequestClientCommand(FileCommand.xadessigndetached, toSign + "|" + thumbprint);
            string[] results = result.Split(new char[] { '|' });
            if (results[0] != FileCommand.xadessigndetachedok.ToString())
            {
                throw new ApplicationException(result);
            }

            string[] data = results[1].Split(new char[] { ';' });

            thumbprint = data[0];
            name = data[1];
        }

        public string CreateAsicsContainer(string toSign, string thumbprint, out string outThumbprint)
        {
            // The ok reply's second field is thumbprint;clientPath, where the path names a client
            // file whose bytes are returned.
            string result = this.RemoteRequestClientCommand(FileCommand.createAsicsContainer, toSign + "|" + thumbprint);
            string[] results = result.Split(new char[] { '|' });
            if (results[0] != FileCommand.createAsicsContainerok.ToString())
            {
                throw new ApplicationException(result);
            }

            string[] data = results[1].Split(new char[] { ';' });           
            outThumbprint = data[0];
            var FileName_EXSignature = data[1];

            var newServerTempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".tmp");

            this.UploadFileFromRemoteClient(FileName_EXSignature, newServerTempFile);
            // The client file is deleted right after the download, before the server copy is read.
            this.DeleteFile(FileName_EXSignature);

            var signature = File.ReadAllBytes(newServerTempFile);

            if (File.Exists(newServerTempFile))
            {
                File.Delete(newServerTempFile);
            }
            // The bytes are returned as a Base64 string rather than a path, and the server temp
            // file is already gone when the method returns.
            return Convert.ToBase64String(signature);
        }

        #endregion

    }
}
