using System;
using amazon.lib;
using vim;

namespace tfa
{
    /// <summary>
    /// The second step of a two-factor sign-in: the key the server gave for the sent code, how the code
    /// comes (Method: e-mail, SMS or an authenticator app), and the sign-in it finishes. Create gives null
    /// for a method this viewer cannot take a code for.
    /// </summary>
    public sealed class TwoFactorAuthentificationModel
    {
        private static readonly string[] typedCodeMethods = { "email", "sms", "app", "totp", "authenticator" };

        public string Key { get; private set; }
        public string Method { get; private set; }
        public string Login { get; private set; }
        public ServerNode Region { get; private set; }
        public bool Remember { get; private set; }
        private char[] password;

        /// <summary>The code can be sent again (it came by e-mail or SMS).</summary>
        public bool CanResend { get { return Method == "email" || Method == "sms"; } }

        public static TwoFactorAuthentificationModel Create(string method, string key, string login, char[] password, ServerNode region, bool remember)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            var m = (method ?? string.Empty).Trim().ToLowerInvariant();
            if (Array.IndexOf(typedCodeMethods, m) < 0)
                return null;
            return new TwoFactorAuthentificationModel { Key = key, Method = m, Login = login, password = password, Region = region, Remember = remember };
        }

        /// <summary>Finishes the sign-in with the code typed by the user.</summary>
        public void Submit(string code, Action<ResultInfo> answer)
        {
            amazon.lib.RevisionControl.Request2fa(Login, Region, Remember, Key, (code ?? string.Empty).Trim(), Method, result =>
            {
                if (result.IsOk)
                    Forget();
                if (answer != null)
                    answer(result);
            });
        }

        public void Resend(Action<ResultInfo> answer)
        {
            amazon.lib.RevisionControl.Request2faResend(Key, answer ?? (r => { }));
        }

        /// <summary>Wipes the kept password (the sign-in is over or given up).</summary>
        public void Forget()
        {
            if (password != null)
                Array.Clear(password, 0, password.Length);
            password = null;
        }
    }
}
