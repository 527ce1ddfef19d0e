/*
 * Account protocol types shared with the launcher: the server's reply envelope and account
 * snapshot, the public player profile, sign-in credentials and profile commands. Plain
 * serializable data holders whose public fields are not checked; JSON names are the field names.
 * Progression names the pawns a progress entry can equip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeTec.Core
{
    [Serializable]
    public sealed class AccountReply
    {
        public bool ok;
        /// <summary>
        /// Empty, not null, when the server omits it.
        /// </summary>
        public string error = "";
        /// <summary>
        /// Empty, not null, when the server omits it; a sign-in token is 64 characters.
        /// </summary>
        public string token = "";
        public string? recoveryKey;
        public AccountView? account;
        /// <summary>
        /// Set only by a player search.
        /// </summary>
        public PublicProfile? profile;
    }

    [Serializable]
    public sealed class AccountView
    {
        public PublicProfile profile = new PublicProfile();
        /// <summary>
        /// The command sequence the server accepts next for this account.
        /// </summary>
        public long nextSequence;
        public List<FriendEntry> friends = new List<FriendEntry>();
        public List<InviteEntry> invites = new List<InviteEntry>();
        /// <summary>
        /// "online", "away" or "invisible".
        /// </summary>
        public string visibility = "online";
        /// <summary>
        /// Null for an account without game progress.
        /// </summary>
        public ProgressEntry? progress;
    }

    [Serializable]
    public sealed class FriendEntry
    {
        /// <summary>
        /// "friends", "received", "sent" or "blocked".
        /// </summary>
        public string relation = "";
        public PublicProfile profile = new PublicProfile();
    }

    [Serializable]
    public sealed class InviteEntry
    {
        public PublicProfile from = new PublicProfile();
        public string code = "";
        /// <summary>
        /// Seconds left when the snapshot was taken.
        /// </summary>
        public int seconds;
    }

    [Serializable]
    public sealed class ProgressEntry
    {
        public int level;
        public int games;
        public int wins;
        public int intoLevel;
        public int toNext;
        /// <summary>
        /// Id of the pawn in use, see Progression.
        /// </summary>
        public string equipped = "";
        public List<string> unlocked = new List<string>();
    }

    [Serializable]
    public sealed class PublicProfile
    {
        /// <summary>
        /// "ZB-" and 8 uppercase hex digits; empty, not null, for a profile not from the server.
        /// </summary>
        public string tag = "";
        public string name = "";
        public string status = "";
        /// <summary>
        /// A site-relative picture path; the server sends "" for no picture.
        /// </summary>
        public string? avatarUrl;
        public int avatar;
        public int level;
    }

    [Serializable]
    public sealed class Credentials
    {
        public string login = "";
        public string name = "";
        public string password = "";
        public string recoveryKey = "";
    }

    [Serializable]
    public sealed class SocialCommand
    {
        public string id = "";
        public long sequence;
        public string kind = "";
        public string target = "";
        public string value = "";
        public int avatar;
    }

    [Serializable]
    public sealed class Pawn
    {
        public string id = "";
        public string name = "";
    }

    public static class Progression
    {
        /// <summary>
        /// The built-in pawns; the first is every player's starting pawn.
        /// </summary>
        public static readonly Pawn[] Pawns =
        {
            new Pawn { id = "classic", name = "Klasyczny" },
            new Pawn { id = "car", name = "Samochód" },
            new Pawn { id = "ship", name = "Statek" },
            new Pawn { id = "hat", name = "Kapelusz" }
        };

        /// <summary>
        /// The pawn with this id; an unknown id gives the starting pawn.
        /// </summary>
        public static Pawn Skin(string equipped) =>
            Pawns.FirstOrDefault(p => p.id == equipped) ?? Pawns[0];
    }
}
