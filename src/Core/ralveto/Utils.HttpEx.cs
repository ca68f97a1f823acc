/*
 * Builds crash and info reports and posts them as a form-encoded request. Reports go through
 * doSendReport, which may queue the work on the thread pool, and Send, which appends the trimmed
 * in-process log, fills in a default subject and device id, percent-encodes the body and posts it.
 * TrimText caps long logs by keeping the head and tail, and logAppendFile uses it to add part of a
 * file from a given position. Failures are written to the log rather than thrown.
 */
namespace ralveto {
using System;
public class ExceptionSubmit {

    /// <summary>
    /// Keeps the first header_size characters and the last maxLogSize - header_size characters when
    /// fullLog is too long. Example: length 100000, maxLogSize 65536 and header 1024 give start
    /// 35488, so 64512 tail characters follow the dots. Expects header_size no greater than
    /// maxLogSize.
    /// </summary>
    public static void TrimText(System.Text.StringBuilder fullLog, System.Text.StringBuilder body, int maxLogSize, int header_size = 1024) {                
		if (fullLog.Length > maxLogSize)
		{		
			body.Append(fullLog.ToString(0, header_size));
			body.AppendLine(".........");
			body.AppendLine();
			int start = fullLog.Length - (maxLogSize - header_size);
			body.Append(fullLog.ToString(start, fullLog.Length-start));
		}
		else
		{
			body.Append(fullLog);
		}
    }

	// return current readed size
	public static int logAppendFile(string path, int startPos, System.Text.StringBuilder body, int maxLogSize)
	{
		try
		{
			// FileShare.ReadWrite lets the read succeed while another writer still holds the file
			// open.
			using (var fileStream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read
				, System.IO.FileShare.ReadWrite))
			{
				var inputStream = new System.IO.StreamReader(fileStream);
				body.AppendLine("\nEditor log:\n");
				if (startPos > 0)
					body.AppendLine("......");
				fileStream.Position = startPos;
				var part1 = new System.Text.StringBuilder(inputStream.ReadToEnd());
				TrimText(part1, body, maxLogSize);

				// The returned position is startPos plus the characters read, for use as the next
				// startPos; the catch path returns 0.
				return startPos + part1.Length;
			}
		}
		catch (Exception ex)
		{
			amazon.lib.Log.Write("WARN : logAppendFile : [{0}]", ex.Message);
		}
		return 0;
	}	
	
	

    public static void doSendReport(string productName, System.Text.StringBuilder error_sb, bool isInfo, bool async = true) {
		// Info reports get a subject labelled error; other reports pass null, and Send then builds
		// one labelled bug.
		string report_subject = isInfo ? MakeSubjectString(productName, true) : null;
		// async report, because client requests take a time
		System.Threading.WaitCallback do_report_job = (_state) =>
        {
            // error_sb is read when the job runs, so on the thread pool path later changes to the
            // builder still reach the report.
            Send(report_subject, error_sb.ToString(), productName, attachLogs: true);
        };
		if (async)
			System.Threading.ThreadPool.QueueUserWorkItem(do_report_job);
		else
			do_report_job(null);
	}
	
    public static string MakeSubjectString(string product, 
		bool isInfo=false)
    {
        string subject = string.Format("v4 {2} {0} {1} report from ",
		product, isInfo ? "error" : "bug", amazon.lib.Utils.ProductVerWeb);

        // If the user name can't be read, the subject ends with "from ".
        try { subject += System.Environment.UserName; }
        catch (Exception) {}

        return subject;
    }

	// Maksed "%", "&", "?", or "+"  as "%25", "%26", "%3F" or  "%2B"s
	static readonly char[] reserverChars = new char[] {'%', '&', '?', '+'};
	static readonly string[] reserverStr = new string[] {"%25", "%26", "%3F" , "%2B"};
    private static string GetMaskedString(string str)
    {
       int index = 0;
            
		if (string.IsNullOrEmpty(str))
			return str;
            
        while (true)
        {
            index = str.IndexOfAny(reserverChars, index);
            if (index < 0)
            {
                break;
            }
			char ch = str[index];

			var ri = Array.IndexOf(reserverChars, ch);
            str = str.Remove(index, 1);
            str = str.Insert(index, reserverStr[ri]);                
            // Skipping past the inserted escape keeps its own '%' from being encoded again; for
            // example a+b% becomes a%2Bb%25.
            index += reserverStr[ri].Length;
        }
        return str;
    }
	
    public static bool AcceptAllCertifications(object sender,
                System.Security.Cryptography.X509Certificates.X509Certificate certification,
                System.Security.Cryptography.X509Certificates.X509Chain chain,
                System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        // Matches RemoteCertificateValidationCallback and accepts a certificate only when there
        // are no SSL policy errors.
        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
    }

    public static void Send(string subject, string body,
        string product=null,
        string version=null,
        string deviceId=null,
        bool attachLogs=false)
    {
        var prefix = "auto.";
        var prefix_version = "v4";
        var sync_request = true;

		if (attachLogs)
		{
			var attachLog = new System.Text.StringBuilder();
            int attachLogsLimit = 65536;
            // attach telredor log
            var logbuf = new System.Text.StringBuilder();
            amazon.lib.Log.FullLog(logbuf, amazon.lib.Log.LineMarker);
            attachLog.Append("\nLog : \n");
            TrimText(logbuf, attachLog, attachLogsLimit);
			body += attachLog.ToString();
		}

		if (string.IsNullOrEmpty(subject))
			subject = MakeSubjectString(product);

        // Null or short ids (under four characters) are replaced by the configured id, or
        // "unknown" if reading it throws.
        if (deviceId==null || deviceId.Length<4)
        {
            try {
                deviceId = Utils.GlobalConfig.DeviceId;
            } catch {
                deviceId = "unknown";
            }
        }

        Action<ralveto.IWebRequestSimpleWrap> bugReportSended = (_req) =>
        {
            if (String.IsNullOrEmpty(_req.ExceptionMessage))
            {
                string result = System.Text.Encoding.UTF8.GetString(_req.ResponceData, 0, _req.ResponceData.Length);
            }
            else
            {
                amazon.lib.Log.Write(_req.ExceptionMessage);
            }
        };


        var url = string.Format("https://api.{0}crashreports.example/{1}/stats/session/crash", prefix, prefix_version);
        // Only the body is percent-encoded; subject and deviceId go into the form data as they
        // are.
        var postData = string.Format("subject={0}&dump={1}&device_id={2}", subject, GetMaskedString(body), deviceId);

        try
        {
            var wr = ralveto.WebRequestSimpleFactory.New();
            
            wr.Url = url;
            wr.Timeout = 10 * 1000;
            wr.ContentType = "application/x-www-form-urlencoded";
            wr.ContentData = System.Text.Encoding.UTF8.GetBytes(postData);
			wr.KeepAlive = true;
			wr.UserAgent = amazon.lib.Utils.UserAgent;
            if (sync_request)
            {
                // sync_request is fixed at true, so the request runs on the calling thread and the
                // result handler logs any ExceptionMessage.
                bugReportSended(wr.RequestSync());
            }
            else
            {
                wr.RequestAsync(__req => { bugReportSended(__req); });
            }
        }
        catch (Exception ex)
        {
            amazon.lib.Log.Write(ex.Message);
        }
	}
}

}
