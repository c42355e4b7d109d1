using IxvaRen.UI;

namespace Mail.Views
{
    internal static class Product
    {
        /// <summary>
        /// Built once when the class is first used; readonly stops the field from being reassigned.
        /// </summary>
        public static readonly AboutInfo About = new AboutInfo(
            "Cheaha Mail",
            "Simple, focused email for IMAP, POP3 and Exchange",
            "avares://Mail/Assets/mail.png",
            "Cheaha Mail talks only to your mail servers. Passwords are kept in your system's secure storage, and pictures from the internet are blocked until you ask for them, so senders can't tell when you read their mail.");
    }
}
