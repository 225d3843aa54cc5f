// Stand-in for the RDP client's plugin CALREBEX.TerminalFileSystemClient2, the other end of the
// dynamic virtual channel that RDPFile talks to. A folder of this machine plays the client's disk:
// the one named by RDPFILE_CLIENT_ROOT (a folder under the temp folder when it is not set); client
// paths such as C:\Temp\a.txt or C:/Temp/a.txt map to ROOT/C/Temp/a.txt. File commands do their
// work there. The desktop's parts (dialogs, opening files and processes) are plain: each answer is
// computed from the command and the plugin's own state, and files it names are real files there. A
// dialog takes the suggested file, else the first file of its folder that matches the filter, and
// cancels when there is none.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RemoteDesktop
{
    public partial class TerminalFileSystemClient2
    {
        public const string ChannelName = "CALREBEX.TerminalFileSystemClient2";
        public const string RootVariable = "RDPFILE_CLIENT_ROOT";

        /// <summary>
        /// A chunk of a download: what fits in CHANNEL_CHUNK_LENGTH (1600) less 2 bytes, as the
        /// server sends its own.
        /// </summary>
        private const int ChunkLength = 1598;
        private const string TempPath = @"C:\Temp";
        private const string Documents = @"C:\Users\user\Documents";
        private static readonly Encoding Wire = Encoding.Unicode;

        private readonly string root;
        private readonly Dictionary<string, string> environment;
        private readonly Dictionary<int, string> processes = new Dictionary<int, string>();
        private int lastProcessId = 1000;

        /// <summary>
        /// Set by the server's setlanguage: the plugin's own messages are Polish for Polish, else
        /// English.
        /// </summary>
        private bool polish;

        /// <summary>
        /// The file that an rdpsavefile is writing (null when it could not be opened) and how many
        /// of its bytes are still to come as raw chunks.
        /// </summary>
        private FileStream incoming;
        private long incomingLeft;

        public TerminalFileSystemClient2()
        {
            root = Environment.GetEnvironmentVariable(RootVariable);
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "rdp-client");
            environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["TEMP"] = TempPath,
                ["TMP"] = TempPath,
                ["USERNAME"] = "user",
                ["USERPROFILE"] = @"C:\Users\user",
                ["APPDATA"] = @"C:\Users\user\AppData\Roaming",
                ["SystemDrive"] = "C:",
                ["windir"] = @"C:\Windows",
            };
            Directory.CreateDirectory(Local(TempPath));
            Directory.CreateDirectory(Local(Documents));
        }

        /// <summary>
        /// Takes one message from the server and gives the messages sent back: the reply to a
        /// command (with a download's chunks after it), the message itself when it names no
        /// command, nothing for a chunk of an upload.
        /// </summary>
        public IEnumerable<byte[]> OnDataReceived(byte[] message)
        {
            if (incomingLeft > 0)
            {
                incoming?.Write(message, 0, message.Length);
                incomingLeft -= message.Length;
                if (incomingLeft <= 0)
                    EndIncoming();
                return new byte[0][];
            }

            string text = Wire.GetString(message);
            int bar = text.IndexOf('|');
            if (bar < 0)
                return new[] { message };

            var answers = new List<byte[]>();
            string reply;
            try
            {
                reply = Answer(text.Substring(0, bar), text.Substring(bar + 1), answers);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is FormatException || e is KeyNotFoundException || e is IndexOutOfRangeException || e is InvalidOperationException || e is System.Security.Cryptography.CryptographicException || e is System.Xml.XmlException)
            {
                answers.Clear();
                reply = "error|" + e.Message;
            }
            answers.Insert(0, Wire.GetBytes(reply));
            return answers;
        }

        private string Answer(string command, string data, List<byte[]> after)
        {
            string[] f;
            switch (command)
            {
                case "setlanguage":
                    polish = CultureInfo.GetCultureInfo(int.Parse(data)).TwoLetterISOLanguageName == "pl";
                    return "setlanguageok";

                case "savefiledialogfilter":
                    f = data.Split(new[] { ';' }, 3);
                    int saveIndex = FilterIndex(f[2], int.Parse(f[0]));
                    string chosen = f[1].Length > 0 ? Join(Documents, f[1]) : Matching(Documents, f[2], saveIndex).FirstOrDefault();
                    return chosen == null ? "savefiledialogfiltercancel" : "savefiledialogfilterok|" + chosen + "|" + saveIndex;

                case "openfiledialogfilter":
                case "openfiledialogfiltermulti":
                    f = data.Split(new[] { ';' }, 3);
                    int openIndex = FilterIndex(f[2], int.Parse(f[0]));
                    string[] found = Matching(f[1].Length == 0 ? Documents : f[1], f[2], openIndex);
                    if (found.Length == 0)
                        return command + "cancel";
                    if (command == "openfiledialogfilter")
                        return command + "ok|" + found[0] + "|" + openIndex;
                    string list = NewTempFile(".xml");
                    File.WriteAllBytes(Local(list), Wire.GetBytes("<files>" + string.Concat(found.Select(x => "<file>" + System.Security.SecurityElement.Escape(x) + "</file>")) + "</files>"));
                    return command + "ok|" + list + "|" + openIndex;

                case "folderbrowserdialog":
                    return data.Length > 0 && Directory.Exists(Local(data)) ? "folderbrowserdialogok|" + Client(Local(data)) : "folderbrowserdialogcancel";

                case "rdpsavefile":
                    f = new[] { data.Substring(0, data.LastIndexOf(';')), data.Substring(data.LastIndexOf(';') + 1) };
                    string target = f[0].Length == 0 ? NewTempFile(".tmp") : f[0];
                    incomingLeft = long.Parse(f[1]);
                    incoming = null;
                    try
                    {
                        incoming = new FileStream(Local(target), FileMode.Create, FileAccess.Write);
                    }
                    finally
                    {
                        // The data comes whether or not the file could be opened.
                        if (incomingLeft == 0)
                            EndIncoming();
                    }
                    return "rdpsavefile2ok|" + target;

                case "uploadfile":
                    byte[] content = File.ReadAllBytes(Existing(data));
                    for (int i = 0; i < content.Length; i += ChunkLength)
                        after.Add(content.Skip(i).Take(ChunkLength).ToArray());
                    after.Add(new byte[0]);
                    return "uploadfileok";

                case "fileexist":
                    return "fileexist|" + (File.Exists(Local(data)) ? 1 : 0);

                case "directoryexist":
                    return "directoryexist|" + (Directory.Exists(Local(data)) ? 1 : 0);

                case "createdirectory":
                    Directory.CreateDirectory(Local(data));
                    return "createdirectoryok";

                case "fileprop":
                    var info = new FileInfo(Existing(data));
                    return "fileprop|" + data + "|" + info.Length + "|" + info.LastWriteTime.ToString(new CultureInfo("en-US")) + "|" + (info.IsReadOnly ? 1 : 0);

                case "setreadonly":
                    f = data.Split('|');
                    new FileInfo(Existing(f[0])).IsReadOnly = f[1] == "1";
                    return "setreadonlyok";

                case "deletefile":
                    File.Delete(Existing(data));
                    return "deletefileok";

                case "copyfile":
                    f = data.Split(';');
                    File.Copy(Existing(f[0]), Local(f[1]));
                    return "copyfileok";

                case "gettemppath":
                    return "gettemppath|" + TempPath;

                case "getfiles":
                    f = data.Split(';');
                    string files = NewTempFile(".txt");
                    var paths = Directory.GetFiles(Local(f[0]), f[1]).OrderBy(x => x, StringComparer.Ordinal).Select(Client);
                    File.WriteAllBytes(Local(files), Wire.GetBytes(string.Join("\r\n", paths)));
                    return "getfilesok|" + files;

                case "expandenvironmentvariables":
                    return "expandenvironmentvariablesok|" + Expand(data);

                case "executefile":
                    f = data.Split(new[] { '|' }, 2);
                    if (f[0].Length > 0)
                        Existing(f[0]);
                    return "executefileok|" + Start(f[1].Length > 0 ? f[1] + " " + f[0] : f[0]);

                case "startprocess":
                    f = data.Split(new[] { '|' }, 2);
                    return "startprocessok|" + Start(Expand(f[0]) + " " + f[1]);

                case "remoteprocessexists":
                    return "remoteprocessexistsok|" + (processes.ContainsKey(int.Parse(data)) ? 1 : 0);

                default:
                    return AnswerDevices(command, data, after);
            }
        }

        private string Text(string polishText, string englishText)
        {
            return polish ? polishText : englishText;
        }

        private void EndIncoming()
        {
            incoming?.Dispose();
            incoming = null;
            incomingLeft = 0;
        }

        /// <summary>
        /// The process id under which an opened file or started program is remembered.
        /// </summary>
        private int Start(string commandLine)
        {
            processes.Add(++lastProcessId, commandLine.Trim());
            return lastProcessId;
        }

        /// <summary>
        /// %NAME% replaced by the client's variable of that name; unknown names stay as they are.
        /// </summary>
        private string Expand(string text)
        {
            return System.Text.RegularExpressions.Regex.Replace(text, "%([^%]+)%", m => environment.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
        }

        /// <summary>
        /// The 1-based filter index a dialog shows: the one asked for, or the first; a filter that
        /// is not "description|pattern" pairs is refused.
        /// </summary>
        private int FilterIndex(string filter, int asked)
        {
            int pairs = Patterns(filter).Length;
            return asked >= 1 && asked <= pairs ? asked : 1;
        }

        private string[][] Patterns(string filter)
        {
            if (filter.Length == 0)
                return new[] { new[] { "*.*" } };
            string[] parts = filter.Split('|');
            if (parts.Length % 2 != 0 || parts.Any(p => p.Length == 0))
                throw new ArgumentException(Text("Nieprawidłowy filtr: ", "Invalid filter: ") + filter);
            return Enumerable.Range(0, parts.Length / 2)
                .Select(i => parts[2 * i + 1].Split(';').Where(p => p.Contains("*") || p.Contains(".")).ToArray()).ToArray();
        }

        /// <summary>
        /// The client paths of the files in a folder that match the filter's patterns, in order.
        /// </summary>
        private string[] Matching(string folder, string filter, int index)
        {
            string local = Local(folder);
            if (!Directory.Exists(local))
                return new string[0];
            return Patterns(filter)[index - 1].SelectMany(p => Directory.GetFiles(local, p)).Distinct()
                .OrderBy(x => x, StringComparer.Ordinal).Select(Client).ToArray();
        }

        private static string Join(string folder, string name)
        {
            return IsRooted(name) ? name.Replace('/', '\\') : folder + "\\" + name;
        }

        private static bool IsRooted(string path)
        {
            return path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':';
        }

        private string NewTempFile(string extension)
        {
            return TempPath + "\\" + Guid.NewGuid().ToString("N") + extension;
        }

        /// <summary>
        /// The local path of a client path; a path without a drive letter lies on C:.
        /// </summary>
        private string Local(string clientPath)
        {
            string path = clientPath.Replace('/', '\\');
            string drive = "C";
            if (IsRooted(path))
            {
                drive = path.Substring(0, 1).ToUpperInvariant();
                path = path.Substring(2);
            }
            var parts = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return Path.Combine(new[] { root, drive }.Concat(parts).ToArray());
        }

        /// <summary>
        /// The client path of a local path under the client's folder.
        /// </summary>
        private string Client(string localPath)
        {
            var parts = localPath.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            return parts[0] + ":\\" + string.Join("\\", parts.Skip(1));
        }

        private string Existing(string clientPath)
        {
            string local = Local(clientPath);
            if (!File.Exists(local))
                throw new FileNotFoundException(Text("Plik nie istnieje: ", "File not found: ") + clientPath);
            return local;
        }
    }
}
