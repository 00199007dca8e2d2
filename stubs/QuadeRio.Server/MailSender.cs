// Stands in for the missing QuadeRio API server's mail server: each message is written as a file
// to the mail folder named in the settings (Mail:Folder), and logged.
namespace QuadeRio.Server
{
    public class MailSender
    {
        private readonly string folder;
        private readonly ILogger<MailSender> log;

        public MailSender(IConfiguration config, IWebHostEnvironment env, ILogger<MailSender> log)
        {
            folder = Path.Combine(env.ContentRootPath, config["Mail:Folder"] ?? "mail");
            this.log = log;
        }

        /// <summary>Writes the message as a text file and answers its path.</summary>
        public string Send(string to, string subject, string body)
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N")[..8] + ".eml");
            File.WriteAllText(file, "To: " + to + "\r\nSubject: " + subject + "\r\nDate: " + DateTime.Now.ToString("R") + "\r\n\r\n" + body + "\r\n");
            log.LogInformation("Mail to {To}: {Subject} ({File})", to, subject, file);
            return file;
        }
    }
}
