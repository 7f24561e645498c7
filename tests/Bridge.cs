using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TerminalRecord;

namespace Tests
{
    /// <summary>
    /// Runs a bridge as the POS does: a fresh working folder with a copy of the shipped settings
    /// as the Mono registry, a request file, the exe under mono, then its reply file.
    /// </summary>
    public class Bridge : IDisposable
    {
        public readonly string Folder;
        readonly string exe;
        /// <summary>The request file that Send writes and names first.</summary>
        public string Input = "in";

        public Bridge(string exeName)
        {
            exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
            Folder = Path.Combine(Path.GetTempPath(), "bridge-" + Guid.NewGuid().ToString("N"));
            string settings = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(settings, "settings")))
                settings = Path.GetDirectoryName(settings.TrimEnd(Path.DirectorySeparatorChar));
            Copy(Path.Combine(settings, "settings"), Path.Combine(Folder, "registry"));
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>Sets the registry value of a key given as its folder below LocalMachine/software.</summary>
        public void Setting(string key, string name, string value)
        {
            string file = Path.Combine(Folder, "registry", "LocalMachine", "software", key, "values.xml");
            string xml = File.ReadAllText(file);
            int at = xml.IndexOf("name=\"" + name + "\"");
            int start = xml.IndexOf('>', at) + 1;
            File.WriteAllText(file, xml.Substring(0, start) + value + xml.Substring(xml.IndexOf('<', start)));
        }

        public Process Start(params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args));
            info.WorkingDirectory = Folder;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardInput = true;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            Process p = Process.Start(info);
            p.OutputDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            return p;
        }

        /// <summary>Runs the exe to its end with these arguments.</summary>
        public void Run(params string[] args)
        {
            using (Process p = Start(args))
            {
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    throw new TimeoutException(exe + " did not end");
                }
            }
        }

        public string PathOf(string name) { return Path.Combine(Folder, name); }

        public string Text(string name) { return File.ReadAllText(PathOf(name)); }

        public bool Exists(string name) { return File.Exists(PathOf(name)); }

        public void Write(string name, CTerminalRec rec) { File.WriteAllBytes(PathOf(name), rec.GetTerminalRecord()); }

        /// <summary>Writes the request, runs "exe in out [more]" and reads the reply, or null.</summary>
        public CTerminalRec Send(CTerminalRec req, params string[] more)
        {
            File.Delete(PathOf("out"));
            Write(Input, req);
            string[] args = new string[more.Length + 2];
            args[0] = Input;
            args[1] = "out";
            more.CopyTo(args, 2);
            Run(args);
            return Exists("out") ? new CTerminalRec(File.ReadAllBytes(PathOf("out"))) : null;
        }

        /// <summary>
        /// Drops a request into "in" for a program that keeps running, and waits for its reply in
        /// "out".
        /// </summary>
        public CTerminalRec Exchange(CTerminalRec req)
        {
            File.Delete(PathOf("out"));
            Write("in.tmp", req);
            File.Move(PathOf("in.tmp"), PathOf("in"));
            return new CTerminalRec(Await("out"));
        }

        /// <summary>Waits up to a minute for a file that a running program writes.</summary>
        public byte[] Await(string name)
        {
            for (int i = 0; i < 600 && !Exists(name); i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllBytes(PathOf(name));
        }

        // Reply fields, read at the record's documented offsets.
        public static string Field(CTerminalRec r, int offset, int width)
        {
            return System.Text.Encoding.ASCII.GetString(r.GetTerminalRecord(), offset, width).Trim();
        }
        public static string Code(CTerminalRec r) { return Field(r, CTerminalRec.oRspAuthorizationCode, CTerminalRec.wRspAuthorizationCode); }
        public static string Message(CTerminalRec r) { return Field(r, CTerminalRec.oRspAuthorizationMessage, CTerminalRec.wRspAuthorizationMessage); }
        public static string AuthNumber(CTerminalRec r) { return Field(r, CTerminalRec.oRspAuthorizationNumber, CTerminalRec.wRspAuthorizationNumber); }
        public static string Image(CTerminalRec r) { return Field(r, CTerminalRec.oRspAuthResponseImage, CTerminalRec.wRspAuthResponseImage); }

        /// <summary>
        /// A request of the given type for an amount, keyed with a good card unless track 2 is
        /// given; expiry is next year's December.
        /// </summary>
        public static CTerminalRec Request(char type, string amount, string track2 = null, string account = "4111111111111111")
        {
            var r = new CTerminalRec();
            r.PutTerminalNumber(3);
            r.PutMessageType(1);
            r.Req_PutAuthorizationType(type);
            r.Put(CTerminalRec.oAmount, CTerminalRec.wAmount, amount);
            if (track2 != null)
            {
                r.Put(CTerminalRec.oCardUse, 1, "S");
                r.Put(CTerminalRec.oTrack2, CTerminalRec.wTrack2, track2);
            }
            else
            {
                r.Put(CTerminalRec.oCardUse, 1, "M");
                r.Put(CTerminalRec.oAccountNumber, CTerminalRec.wAccountNumber, account);
                r.Put(CTerminalRec.oExpirationDate, CTerminalRec.wExpirationDate, Expiry);
                r.Put(CTerminalRec.oZipCode, CTerminalRec.wZipCode, "92103");
                r.Put(CTerminalRec.oCVV, CTerminalRec.wCVV, "123");
            }
            r.Put(CTerminalRec.oOrderNumber, CTerminalRec.wOrderNumber, "A1001");
            return r;
        }

        /// <summary>MMYY of December next year.</summary>
        public static string Expiry { get { return "12" + ((DateTime.Today.Year + 1) % 100).ToString("00"); } }

        /// <summary>A track 2 for the good card, without sentinels.</summary>
        public static string Track2 { get { return "4111111111111111=" + Expiry.Substring(2) + "12" + "1010000000"; } }
    }
}
