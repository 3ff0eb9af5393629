using System;
using System.Net;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;

namespace SrtFlexVlc
{
    static class Program
    {
        /// <summary>
        /// Exact, case-sensitive whitelist of parameter names; any other query parameter is
        /// silently dropped rather than passed to VLC.
        /// </summary>
        static readonly string[] srtOptions = { "passphrase", "latency", "key-length", "chunk-size", "poll-timeout", "streamid" };

        [STAThread]
        static void Main(string[] args)
        {
            String vlcInstalled = getVlcInstalled();
            Console.WriteLine("VLC PATH " + vlcInstalled);

            if (vlcInstalled == null)
            {
                MessageBox.Show("VLC is not installed in this computer. " + 
                    "VLC is required to open this stream. Please install VLC and open this again", 
                    "VLC was not found", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error);
                Environment.Exit(-1);
            }


            if (args.Length!=1)
            {
                showUsage("");
                Environment.Exit(-1);
            }
            if (!args[0].StartsWith("srtflex://"))
            {
                showUsage("Argument need to be a valid srtflex url");
                Environment.Exit(-1);
            }
            // Lowercasing makes this check match the text in any letter case, anywhere in the URL.
            if (!args[0].ToLower().Contains("passphrase="))
            {
                showUsage("Url does not contain a passphrase");
                Environment.Exit(-1);
            }
            int indexOfParam = args[0].IndexOf("?");
            if (indexOfParam == -1)
            {
                showUsage("No parameters in url");
                Environment.Exit(-1);
            }

            // Everything after the first '?' is split on '&'; an empty query yields one empty
            // entry, which the whitelist then skips.
            string[] param = args[0].Substring(indexOfParam + 1).Split('&');

            string paramstring = "";
            foreach (string p in param)
            {
                
                // Splitting into at most two parts keeps later '=' inside the value, so
                // 'passphrase=a=b' gives name 'passphrase' and value 'a=b'; a bare name gives one
                // element and only the flag is added.
                var paramdec = WebUtility.HtmlDecode(p).Split(new[] { '=' }, 2);
                if (Array.IndexOf(srtOptions, paramdec[0]) == -1)
                {
                    continue;
                }
                paramstring += " " + quoteArgument("--" + paramdec[0]);
                if (paramdec.Length == 2)
                {
                    paramstring += " " + quoteArgument(paramdec[1]);
                }
            }
            paramstring += (" " + quoteArgument(args[0].Substring(0,indexOfParam).Replace("srtflex://","srt://")));
            


            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.FileName = vlcInstalled;
            processStartInfo.Arguments = paramstring;


            Console.WriteLine("Executing VLC: "+vlcInstalled);
            Process.Start(processStartInfo);

        }

        /// <summary>
        /// Wraps value in double quotes so the Windows command-line parser returns it unchanged; a
        /// run of backslashes is held back until the next character shows whether it needs
        /// escaping.
        /// </summary>
        static string quoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    // For input a\"b, the one pending backslash becomes three before the quote,
                    // giving "a\\\"b".
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    quoted.Append('\\', backslashes);
                }
                quoted.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they cannot escape the closing quote.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        static void showUsage(String message)
        {
            Console.WriteLine(@"USAGE: SrtFlexVlc.exe {SRTFLEX_URL}
	where SRTFLEX_URL is a url with protocol srtflex that contains the passphrase of the srt stream
	i.e:  SrtFlexVlc.exe  srtflex://127.0.0.1?passphrase=abc

	" + message);
        }



        /// <summary>
        /// Returns the default value of the VLC registry key only if it contains 'vlc.exe', trying
        /// the native path before the Wow6432Node path; otherwise null.
        /// </summary>
        public static String getVlcInstalled()
        {
            RegistryKey localKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VideoLan\VLC");
            if (!(localKey is null))
            {
                String vlcDir = localKey.GetValue("") as String;
                if (vlcDir != null && vlcDir.Contains("vlc.exe"))
                {
                    return vlcDir;
                }
            }
            localKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\VideoLan\VLC");
            if (!(localKey is null))
            {
                String vlcDir = localKey.GetValue("") as String;
                if (vlcDir != null && vlcDir.Contains("vlc.exe"))
                {
                    return vlcDir;
                }
            }
            return null;
        }
    }
}
