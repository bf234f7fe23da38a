/*
 * Defines the serializable request and response shapes for account login, character sync and
 * delete, and silk spending, plus the outgoing and incoming /ws messages. Outgoing socket messages
 * use one small class per kind, each with its own type string. Incoming messages all parse into
 * the single flat RensarenWsBaseMsg, so the reader switches on type before trusting any field. The
 * enter packet reuses RensarenRemotePlayerState, so the state a client sends has the same field
 * layout as the player entries it receives.
 */
using System;
using System.Collections.Generic;
using RENSAREN.Data;

namespace RENSAREN.Core
{
    // JSON shapes of the game server's HTTP routes and /ws messages (RensarenOnlineClient).
    // Field names are the wire names, since JsonUtility maps fields by name.

    [Serializable]
    public class RensarenAuthRequestDto
    {
        public string username;
        public string password;
    }

    [Serializable]
    public class RensarenAuthResponseDto
    {
        public bool ok;
        public string token;
        public string message;
        public string username;
        public int silkBalance;
        public int onlineCount;
        /// <summary>
        /// Saved characters come back with the login reply, so the character list needs no separate
        /// request.
        /// </summary>
        public List<RensarenSavedCharacter> characters;
    }

    [Serializable]
    public class RensarenSyncCharResponseDto
    {
        public bool ok;
        public string message;
        public int silkBalance;
    }

    [Serializable]
    public class RensarenDeleteCharRequestDto
    {
        public string characterName;
    }

    [Serializable]
    public class RensarenSpendSilkRequestDto
    {
        public int amount;
        public string reason;
        public string itemId;
    }

    [Serializable]
    public class RensarenSpendSilkResponseDto
    {
        public bool ok;
        public string message;
        public int silkBalance;
    }

    /// <summary>A player seen over /ws: the enter packet's fields without its type.</summary>
    [Serializable]
    public class RensarenRemotePlayerState
    {
        public string characterName;
        public int cityId;
        public float x, y, z, yaw;
        public string anim;
        public int level;
        public int hp, maxHp;
        public int race, gender;
        public int bodyIndex, heightIndex, volumeIndex, armorIndex;
        public int weaponId, shieldId;
        public int headItemId, shoulderItemId, chestItemId, legsItemId, handsItemId, feetItemId;
        public int avatarHatId, avatarDressId;
        public int jobSuitId, jobType;
        public string guildName;
    }

    /// <summary>Sent as "enter" on connect and city change, and as "equip" on a gear change.</summary>
    [Serializable]
    public class RensarenWsEnterOutgoing : RensarenRemotePlayerState
    {
        /// <summary>
        /// Inheriting every state field lets one object carry full appearance and gear, not only
        /// the changed piece.
        /// </summary>
        public string type;
    }

    [Serializable]
    public class RensarenWsMoveOutgoing
    {
        /// <summary>
        /// Carries only position, animation and vitals, with no gear or appearance fields, so
        /// frequent updates stay small.
        /// </summary>
        public string type;
        public int cityId;
        public float x, y, z, yaw;
        public string anim;
        public int level;
        public int hp, maxHp;
    }

    [Serializable]
    public class RensarenWsChatOutgoing
    {
        public string type;
        public int channel;
        public string text;
        public string target;
    }

    /// <summary>Every incoming /ws message; which fields are set depends on type.</summary>
    [Serializable]
    public class RensarenWsBaseMsg
    {
        public string type;
        public int onlineCount;
        public int silkBalance;
        public int cityId;
        /// <summary>
        /// A snapshot message can fill this list while others fill the single player below.
        /// JsonUtility leaves absent fields at their defaults, so an int reading 0 may mean either
        /// absent or zero.
        /// </summary>
        public List<RensarenRemotePlayerState> players;
        public RensarenRemotePlayerState player;
        public string characterName;
        public float x, y, z, yaw;
        public string anim;
        public int level;
        public int hp, maxHp;
        public int channel;
        public string sender;
        public string guildName;
        public string text;
        public int addedSilk;
        public string message;
        public RensarenServerRatesDto rates;
        public int count;
        public string reason;
    }
}
