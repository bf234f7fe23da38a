using System;
using System.Globalization;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>
    /// Mail delivery for the mailbox window. There is no mail server: a letter goes straight into
    /// the named character's letters in the local profile.
    /// </summary>
    public static class RensarenWorldClient
    {
        /// <summary>The mailbox window's own limit (50 letters).</summary>
        private const int MailboxCapacity = 50;
        private static string _lastMailError;

        /// <summary>
        /// Refuses a name that no character in the profile has (without an error text; the caller
        /// reports the unknown name) and a recipient whose mailbox is full.
        /// </summary>
        public static bool TrySendMail(string to, string subject, string body)
        {
            _lastMailError = null;
            string name = to?.Trim();
            RensarenSavedCharacter target = RensarenSaveProfileStore.Store.characters.Find(c => string.Equals(c.characterName, name, StringComparison.OrdinalIgnoreCase));
            if (target == null) return false;
            if (target.letters.Count >= MailboxCapacity)
            {
                _lastMailError = "Hộp thư của " + target.characterName + " đã đầy!";
                return false;
            }

            RensarenSavedCharacter from = RensarenWorldManager.Instance?.Stats?.CharData;
            int id = 1;
            foreach (RensarenLetterEntry l in target.letters) id = Math.Max(id, l.id + 1);
            // Newest first, as the mailbox keeps its letters.
            target.letters.Insert(0, new RensarenLetterEntry
            {
                id = id,
                sender = from != null ? from.characterName : "",
                senderRace = from != null ? from.race : 0,
                title = subject,
                body = body,
                receivedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            });
            RensarenSaveProfileStore.Save();
            return true;
        }

        public static bool TryGetLastMailError(out string error)
        {
            error = _lastMailError;
            return !string.IsNullOrEmpty(error);
        }
    }
}
