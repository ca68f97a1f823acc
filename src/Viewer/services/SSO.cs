/*
 * Gets single sign-on credentials by running an external helper program, passing the configured
 * SSO server setting as its argument. It reads the helper's whole standard output as JSON and
 * takes its name and sign fields. On success, sign holds the Base64-decoded field as UTF-8 text. A
 * missing field returns false, and any exception is logged and also returns false.
 */
using System;
using UnityEngine;
using aux;
using System.Diagnostics;
using vim;
using System.IO;
using System.Text;

namespace services
{
	public static class SSO
	{
		/// <summary>
		/// Call SSO plugin and parse result
		/// </summary>
		/// <param name="name">Account name (login + domain)</param>
		/// <param name="sign">SSO ticket (BASE64 encoded!)</param>
		/// <returns>
		/// true=success false=fail
		/// </returns>
		public static bool Auth(out string name, out string sign)
		{
			name = null;
			sign = null;
			const string SSO_PLUGIN_DIR = "assets/plugins/x86/";
            string SERVER_PORT = SettingsService.Instance.CurrentSettings.ServerSSOUrl;
            try {
                string strCmdText = SSO_PLUGIN_DIR + "sso.exe";
                // In a Windows player build the helper path is built from the application's data
                // folder instead of the relative plugin directory.
                if (Application.platform == RuntimePlatform.WindowsPlayer)
                {
                    strCmdText = Path.Combine(Application.dataPath, "plugins/sso.exe");
                }
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                ProcessStartInfo si = new ProcessStartInfo(strCmdText, SERVER_PORT);
                si.RedirectStandardOutput = true;
                // Redirecting standard output requires UseShellExecute to be false.
                si.UseShellExecute = false;
                proc.StartInfo = si;
                proc.Start();

                string strResult = null;
                using (System.IO.StreamReader sr = proc.StandardOutput)
                {
                    // ReadToEnd blocks until the helper closes its output, so this call waits for
                    // the helper to finish writing.
                    strResult = sr.ReadToEnd();
                }

                LitJson.JsonData json = LitJson.JsonMapper.ToObject(strResult);

                if (!json.TryGetValue("name", out name))
                {
                    return false;
                }

                // If this field is missing, name may already hold the value read above even though
                // the method returns false.
                if (!json.TryGetValue("sign", out sign))
                {
                    return false;
                }

                sign = Encoding.UTF8.GetString(Convert.FromBase64String(sign));
                // Only the name is logged; the sign value is not written to the log.
                UnityEngine.Debug.Log(String.Format("SSO.Auth: name: {0}", name));
                return true;
            }
            catch (Exception e) {
                UnityEngine.Debug.Log(String.Format("SSO.Auth: {0}", e.ToString()));
                return false;
            }
		}
	}
}
