/*
 * Serializable save records for the login screen and the mailbox. The account store keeps the last
 * login id, password and chosen server as strings that start empty, and a list of saved
 * characters. Each letter holds its sender, text, receive time, read state, and optional gold,
 * silk and item attachments, with a flag for whether they were claimed.
 */
using System;
using System.Collections.Generic;

namespace RENSAREN.Data
{
    [Serializable]
    public class RensarenSaveAccountStore
    {
        public string lastLoginId = "";
        public string lastPassword = "";
        public string selectedServer = "";
        public List<RensarenSavedCharacter> characters = new List<RensarenSavedCharacter>();
    }

    [Serializable]
    public class RensarenLetterEntry
    {
        public int id;
        public string sender = "";
        public int senderRace = 0;
        public string title = "";
        public string body = "";
        /// <summary>
        /// Kept as text. SortTimeTicks parses it with the invariant culture, so the device locale
        /// does not change the order, and empty or unreadable text gives 0.
        /// </summary>
        public string receivedTime = "";
        public bool isRead = false;
        public long attachGold = 0;
        public int attachSilk = 0;
        public int attachItemId = 0;
        public int attachItemCount = 0;
        /// <summary>
        /// Kept apart from isRead, so a letter can be read while its attachment is still unclaimed.
        /// </summary>
        public bool attachmentClaimed = false;
        /// <summary>Receive time as ticks for sorting; 0 when receivedTime does not parse.</summary>
        public long SortTimeTicks => DateTime.TryParse(receivedTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t) ? t.Ticks : 0L;
    }
}
