/*
 * Turns the server's account snapshot JSON into a SavedDecks object and checks each saved deck,
 * and defines the serialized types for season rewards, the shop and checkout. Read parses the
 * snapshot and rejects it unless it belongs to the given owner. It then maps every catalog variant
 * onto a copy of a local roster Card, so Editions and each Choice's Cards carry that variant's id.
 * Read gives each deck an Issue describing the first problem found and picks the initial Index.
 * SaveRequest writes deck lists back in the same dictionary format, and SeasonArt draws season
 * artwork from two 320-pixel-square atlases.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    sealed class SavedDecks
    {
        internal bool Unlimited;
        internal long? Gold, Gems;
        internal readonly List<Edition> Editions = new List<Edition>();
        internal readonly List<Choice> Choices = new List<Choice>();
        internal KeyValuePair<string,Starter>[] Starters;
        internal int Index;
        internal int Revision;
        internal int Capacity;
        internal int UnopenedPacks;
        internal DeckList Library;
        internal string Owner;
        /// <summary>
        /// Null when there are no decks; otherwise relies on Index being in range, which Read
        /// guarantees by only assigning indexes returned from FindIndex.
        /// </summary>
        internal Choice Selected => Choices.Count == 0 ? null : Choices[Index];

        /// <summary>
        /// Builds the whole account view in one pass: editions come from catalog variants, and
        /// decks come from decks.decks with per-deck Issue text. It throws AccountError when the
        /// owner does not match or a deck lacks an id, and the serializer's own exceptions pass
        /// through on malformed JSON.
        /// </summary>
        internal static SavedDecks Read(string json, string owner, Card[] roster, string preferred = null)
        {
            // Simple dictionary format makes JSON objects such as {"variantId": 3} load into the
            // Dictionary fields, instead of arrays of key/value pairs.
            var serializer = new DataContractJsonSerializer(typeof(Snapshot),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var snapshot = (Snapshot)serializer.ReadObject(stream);
                // A null or empty owner always fails here, as does a snapshot whose variants or
                // deck array is missing, so later code can dereference catalog.variants and
                // decks.decks without checks.
                if (string.IsNullOrEmpty(owner) || snapshot?.accountId != owner ||
                    snapshot.catalog?.variants == null || snapshot.decks?.decks == null)
                    throw new AccountError(0, "Couldn’t verify the saved decks for this account.");
                // Keys are roster names with everything but letters and digits removed, compared
                // case-insensitively; two roster cards that reduce to the same key make
                // ToDictionary throw.
                var byBase = roster.ToDictionary(c => new string(c.name.Where(char.IsLetterOrDigit).ToArray()),
                    StringComparer.OrdinalIgnoreCase);
                // Renamed entries overwrite keys by exact roster name; if no roster card has that
                // name the key maps to null, which later lookups treat as a missing card.
                foreach (var pair in Renamed) byBase[pair.Key] =
                    roster.FirstOrDefault(c => c.name == pair.Value);
                // Only when some expansion value is "cosmic-convergence" are the PracticeOpening
                // cards added, replacing any roster entry with the same stripped name.
                if (snapshot.catalog.expansions?.ContainsValue("cosmic-convergence") == true)
                    foreach (var creature in PracticeOpening.CosmicCards())
                        byBase[new string(creature.name.Where(char.IsLetterOrDigit).ToArray())] = creature;
                // Starters is filled only for an account with no starter recorded and zero saved
                // decks; otherwise it is an empty array, never null.
                var list = new SavedDecks
                {
                    Gold = snapshot.wallet?.gold,
                    Gems = snapshot.wallet?.gems,
                    Starters = string.IsNullOrEmpty(snapshot.starter) && snapshot.decks.decks.Length == 0 &&
                        snapshot.catalog.starters != null
                        ? snapshot.catalog.starters.ToArray() : Array.Empty<KeyValuePair<string,Starter>>(),
                    UnopenedPacks = snapshot.unopenedPacks, Owner = owner,
                    Revision = snapshot.revision, Capacity = snapshot.deckCapacity, Library = snapshot.decks,
                    Unlimited = snapshot.entitlements?.unlockAllCards == true
                };
                foreach (var pair in snapshot.catalog.variants)
                {
                    Variant variant = pair.Value;
                    // Variants with no base, an unknown base or a null mapped card are dropped
                    // silently here, unlike deck entries, which record an Issue.
                    if (variant == null || variant.Base == null || !byBase.TryGetValue(variant.Base, out Card baseCard) ||
                        baseCard == null) continue;
                    // Each variant gets its own Copy so setting variantId does not change the
                    // shared roster card.
                    Card edition = baseCard.Copy(); edition.variantId = pair.Key;
                    string expansionSlug = null;
                    // The expansions map is keyed by base name, not variant id, so every variant
                    // of one base shares an expansion.
                    snapshot.catalog.expansions?.TryGetValue(variant.Base, out expansionSlug);
                    // Known expansion slugs get display names; an unknown expansionSlug is shown as is,
                    // then the card's setName, then "Unknown". Rarity title-cases the raw value,
                    // so "ultra rare" becomes "Ultra Rare", unless promo, secret or fullart
                    // override it.
                    list.Editions.Add(new Edition { Card = edition,
                        Expansion = expansionSlug == "age-of-conquest" ? "Age of Conquest" : expansionSlug == "elemental-shift" ? "Elemental Shift" : expansionSlug == "cosmic-convergence" ? "Cosmic Convergence" : expansionSlug ?? edition.setName ?? "Unknown",
                        Finish = edition.IsPromo ? "Promotional" : variant.finish == "secret" ? "Secret Rare" : variant.finish == "fullart" ? "Full Art" : variant.finish == "holo" ? "Holographic" : "Standard",
                        Rarity = edition.IsPromo ? "Promotional" : variant.finish == "secret" ? "Secret Rare" : variant.finish == "fullart" ? "Full Art" :
                            System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase((variant.rarity ?? "Unknown").ToLowerInvariant()),
                        Owned = snapshot.inventory != null && snapshot.inventory.TryGetValue(pair.Key, out int owned) ? owned : 0,
                        Available = snapshot.available != null && snapshot.available.TryGetValue(pair.Key, out int free) ? free : 0,
                        Reserved = snapshot.reserved != null && snapshot.reserved.TryGetValue(pair.Key, out int held) ? held : 0,
                        Acquired = snapshot.lastAcquired != null && snapshot.lastAcquired.TryGetValue(pair.Key, out long when) ? when : 0
                    });
                }
                foreach (Row row in snapshot.decks.decks)
                {
                    // One deck without an id aborts the whole read rather than skipping that deck.
                    if (row == null || string.IsNullOrEmpty(row.id))
                        throw new AccountError(0, "A saved deck is missing its ID.");
                    var choice = new Choice { Id = row.id, Name = string.IsNullOrWhiteSpace(row.name) ? "Untitled deck" : row.name };
                    if (row.cards != null) foreach (var entry in row.cards)
                    {
                        // Zero counts are ignored, so they neither add to Count nor raise an
                        // Issue.
                        if (entry.Value == 0) continue;
                        // A negative or above-40 count ends the scan of this deck, leaving Count
                        // and Cards partial; the issue text reports it unless an earlier problem was found.
                        if (entry.Value < 0 || entry.Value > 40) { choice.Issue = choice.Issue ?? entry.Key + " has an invalid quantity (" + entry.Value + ")"; break; }
                        // Count is added before the variant check, so unavailable cards still
                        // count toward 40 while being left out of Cards.
                        choice.Count += entry.Value;
                        // The account's saved edition is audited first; an
                        // unknown variant is never dressed up as the base card.
                        if (!snapshot.catalog.variants.TryGetValue(entry.Key, out Variant info) || string.IsNullOrEmpty(info?.Base) ||
                            !byBase.TryGetValue(info.Base, out Card baseCard) || baseCard == null)
                        { choice.Issue = choice.Issue ?? "Unavailable card: " + entry.Key; continue; }
                        // One copied Card instance is added entry.Value times, so all copies of a
                        // variant in a deck share the same object.
                        Card edition = baseCard.Copy(); edition.variantId = entry.Key;
                        for (int n = 0; n < entry.Value; n++) choice.Cards.Add(edition);
                    }
                    // Example: entries of 20 and 20 give Count 40 and no issue; 20 and 19 give
                    // "Practice requires 40 cards". Earlier issues take precedence.
                    if (choice.Count != 40 && choice.Issue == null) choice.Issue = "Practice requires 40 cards";
                    // The server's validity verdict is consulted only for decks that passed the
                    // local checks, and only a non-playable entry changes the message.
                    if (choice.Issue == null && snapshot.deckValidity != null &&
                        snapshot.deckValidity.TryGetValue(row.id, out Validity validity) && validity != null && !validity.playable)
                        choice.Issue = validity.needsCards ? "More owned copies needed" : "This deck does not meet the deck rules";
                    list.Choices.Add(choice);
                }
                // Selection order is the caller's preference, then the default deck, then the
                // active deck; if none matches, Index stays 0.
                foreach (string id in new[] { preferred, snapshot.decks.default_id, snapshot.decks.active })
                {
                    int match = list.Choices.FindIndex(candidate => candidate.Id == id); if (match >= 0) { list.Index = match; break; }
                }
                return list;
            }
        }

        /// <summary>
        /// Counts come straight from the snapshot's per-variant maps and default to 0 when a map or
        /// key is absent.
        /// </summary>
        internal sealed class Edition
        {
            internal Card Card;
            internal string Expansion, Finish, Rarity;
            internal int Owned, Available, Reserved;
            internal long Acquired;
        }

        /// <summary>
        /// Field names match JSON keys exactly, since no DataMember here sets Name.
        /// </summary>
        [DataContract] sealed class Snapshot
        {
            [DataMember] public string accountId;
            [DataMember] public int revision;
            [DataMember] public int deckCapacity;
            [DataMember] public int unopenedPacks;
            [DataMember] public Catalog catalog;
            [DataMember] public Dictionary<string, int> inventory;
            [DataMember] public Dictionary<string, int> available;
            [DataMember] public Dictionary<string, int> reserved;
            [DataMember] public Dictionary<string, long> lastAcquired;
            [DataMember] public Entitlements entitlements;
            [DataMember] public Wallet wallet;
            [DataMember] public string starter;
            [DataMember] public Dictionary<string, Validity> deckValidity;
            [DataMember] public DeckList decks;
        }

        [DataContract] sealed class Wallet
        {
            [DataMember] public long gold;
            [DataMember] public long gems;
        }

        [DataContract] sealed class Entitlements
        {
            [DataMember] public bool unlockAllCards;
        }

        [DataContract] sealed class Validity
        {
            [DataMember] public bool playable;
            [DataMember] public bool needsCards;
        }

        [DataContract] sealed class Catalog
        {
            [DataMember] public Dictionary<string, Variant> variants;
            [DataMember] public Dictionary<string, string> expansions;
            [DataMember] public Dictionary<string, Starter> starters;
        }

        /// <summary>One premade deck offered to a learner who owns nothing.</summary>
        [DataContract] internal sealed class Starter
        {
            [DataMember] public string name, theme, featured, product;
            [DataMember] public Dictionary<string, int> cards;
        }

        [DataContract] sealed class Variant
        {
            [DataMember(Name = "base")] public string Base;
            [DataMember] public string finish;
            [DataMember] public string rarity;
        }

        [DataContract] internal sealed class DeckList
        {
            [DataMember] public string default_id;
            [DataMember] public string active;
            [DataMember] public Row[] decks;
        }

        [DataContract] internal sealed class Row
        {
            [DataMember] public string id;
            [DataMember] public string name;
            [DataMember] public Dictionary<string, int> cards;
        }

        /// <summary>
        /// Issue is null only for a deck that passed every check; Cards may hold fewer than Count
        /// entries when some were unavailable.
        /// </summary>
        internal sealed class Choice
        {
            internal string Id, Name, Issue;
            internal int Count;
            internal readonly List<Card> Cards = new List<Card>();
        }

        /// <summary>
        /// Json serializes with the same simple dictionary setting as Read, so each deck's cards
        /// map is written as a plain JSON object.
        /// </summary>
        [DataContract] internal sealed class SaveRequest
        {
            [DataMember] public string key;
            [DataMember] public int revision;
            [DataMember] public DeckList decks;

            internal string Json()
            {
                var s = new DataContractJsonSerializer(typeof(SaveRequest),
                    new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                using (var m = new MemoryStream()) { s.WriteObject(m, this); return Encoding.UTF8.GetString(m.ToArray()); }
            }
        }

        /// <summary>
        /// Keys are compared case-insensitively against stripped variant base names; values must
        /// equal a roster card name exactly.
        /// </summary>
        static readonly Dictionary<string, string> Renamed = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Arbiter", "Aetherion the Arbiter" }, { "Seraphine", "Seraphine, Guardian Angel" },
            { "Berserker", "Valen the Bezerker" }, { "Archmage", "Aldous the Archmage" },
            { "Temptation", "Greed" }, { "Sniper", "Rowan the Sniper" }, { "Aurelius", "Aurelius the Warden" },
            { "Deadeye", "Vespera the Deadeye" }, { "Stormcaller", "Elara the Stormcaller" },
            { "ControlCannon360", "360° Control Cannon" }, { "AbyssalLeviathan", "The Abyssal Leviathan" },
            { "Pip", "Pip the Messenger" }, { "Conqueror", "Kaelen the Conqueror" }, { "Warrior", "Primal Warrior" },
            { "Malachar", "Malachar the Mastermind" }
        };
    }

    [Serializable]
    internal sealed class SeasonItem
    {
        public int number;
        public string kind, id, name, title;
        /// <summary>
        /// Avatar names are looked up by id in PortraitGift.All, falling back to the item's own
        /// name when no entry matches.
        /// </summary>
        internal string DisplayName => kind == "avatar"
            ? Array.Find(PortraitGift.All, g => g.id == id)?.name ?? name
            : name;
        /// <summary>
        /// Any kind not listed, including "gold", is labeled "Currency".
        /// </summary>
        internal string Type => kind == "field" ? "Battlefield" : kind == "back" ? "Card back"
            : kind == "avatar" ? "Avatar" : kind == "title" ? "Commander title"
            : kind == "pack" ? "Card pack" : kind == "choice" ? "Choose a set" : "Currency";

        internal void Draw(Rect r)
        {
            if (kind == "field") Battlefields.Draw(r, id);
            else if (kind == "back") CardBack.Draw(r, id, false);
            else if (kind == "avatar") { CommanderPanel.Portrait(r, id); }
            else
            {
                // Pack images are loaded from Shop/ by id; a failed load returns null and the
                // check below then draws nothing.
                Texture2D image = Resources.Load<Texture2D>(kind == "pack" ? "Shop/" + id
                    : kind == "gold" ? "MainMenu/rewardCoins" : kind == "choice" ? "MainMenu/packs" : "ValrerexLogo");
                if (image) MacInterface.DrawTexture(r, image, ScaleMode.ScaleToFit, true);
            }
        }
    }

    [Serializable]
    internal sealed class SeasonState
    {
        public string id, name;
        public long now, end;
        public int xp, earned, step;
        public bool active;
        public SeasonItem[] rewards;
        public CommanderClaim[] claimed;
        /// <summary>
        /// A claim counts when its level equals the reward number.
        /// </summary>
        internal bool Taken(int n) { return claimed != null && claimed.Any(c => c.level == n); }
        /// <summary>
        /// Returns the number of the first earned, unclaimed "choice" reward in array order, or 0
        /// when there is none.
        /// </summary>
        internal int Pending { get { return rewards.FirstOrDefault(r => r.kind == "choice" && r.number <= earned && !Taken(r.number))?.number ?? 0; } }
        /// <summary>
        /// now and end are compared as milliseconds; 1.5 days remaining rounds up to "2 days left",
        /// and the count never goes below 1 while active. An end of 0 means no end is shown.
        /// </summary>
        internal string Remaining { get { return active ? (end == 0 ? "Active" : Math.Max(1, (int)Math.Ceiling((end - now) / 86400000.0)) + " days left") : "Season ended"; } }
    }

    [Serializable]
    internal sealed class SeasonGrant
    {
        public string name;
        public int before, xp, earned, total, gold;
        public SeasonItem[] unlocked;
    }

    static class SeasonArt
    {
        static readonly string[] ids = { "s1-guard", "s1-phoenix", "s1-queen", "s1-oracle", "s1-serpent", "s1-first",
            "s1-elements", "s1-stars", "s1-realms" };
        static readonly Rect[] uv =
        {
            new Rect(0, 0, 106, 105), new Rect(107, 0, 106, 105), new Rect(214, 0, 106, 105),
            new Rect(0, 106, 106, 106), new Rect(107, 106, 106, 106),
            new Rect(36, 0, 112, 152), new Rect(172, 0, 112, 152),
            new Rect(36, 151, 112, 156), new Rect(172, 151, 112, 156),
        };

        static Texture2D glow;
        /// <summary>
        /// Builds the 64x64 glow once and caches it in the static field, so every firefly sprite
        /// reuses one texture.
        /// </summary>
        static Texture2D Spark()
        {
            if (glow) return glow;
            glow = new Texture2D(64,64,TextureFormat.RGBA32,false);
            for (int y=0;y<64;y++) for (int x=0;x<64;x++)
            {
                // u and v are each pixel's distance from the center, scaled so each edge is about
                // 1.
                float u=Mathf.Abs(x-31.5f)/32, v=Mathf.Abs(y-31.5f)/32;
                // A soft round falloff plus a term that stays bright only where u or v is near
                // zero, producing a four-pointed sparkle; alpha is clamped to 0..1.
                float a=Mathf.Exp(-8*(u*u+v*v))*.65f+Mathf.Exp(-55*u*v-3*(u+v));
                glow.SetPixel(x,y,new Color(1,1,1,Mathf.Clamp01(a)));
            }
            // Apply uploads the pixels and makes the texture non-readable, dropping the CPU-side
            // copy since SetPixel is no longer needed.
            glow.Apply(false,true); return glow;
        }

        /// <summary>Source rectangle for the seasonal back image.</summary>
        internal static Texture CardSurface(string id, out Rect region)
        {
            // Only indexes 5 to 8 are card backs; avatars and unknown ids, where IndexOf returns
            // -1, return null with an empty region.
            int found = Array.IndexOf(ids, id); region = new Rect();
            if (found < 5) return null;
            Rect r = uv[found];
            // Atlas rows are measured from the top; UV rows from the bottom.
            region = new Rect(r.x / 320f, 1 - r.yMax / 320f, r.width / 320f, r.height / 320f);
            return Resources.Load<Texture2D>("SeasonBacks");
        }

        internal static bool Draw(Rect r, string id)
        {
            // The first five ids are avatars and the rest are card backs, matching the order of
            // uv.
            int found = Array.IndexOf(ids, id);
            if (found < 0) return false;
            bool back = found >= 5;
            // Back atlas references are measured from the top; UVs from bottom.
            Texture2D sheet = Resources.Load<Texture2D>(back ? "SeasonBacks" : "SeasonAvatars");
            // Backs are fitted at width = 0.7143 × height; for a 200x100 rect, w = min(200, 71.43)
            // = 71.43 and h = 100, centered horizontally.
            float aspect = back ? 0.7143f : 1f;
            float w = Mathf.Min(r.width, r.height * aspect), h = w / aspect;
            Rect target = new Rect(r.center.x - w / 2, r.center.y - h / 2, w, h);
            Rect c = uv[found];
            MacInterface.DrawTextureWithTexCoords(target, sheet,
                new Rect(c.x / 320, 1 - c.yMax / 320, c.width / 320, c.height / 320));
            // A restrained firefly orbit for some avatars and one card back.
            if ((found >= 2 && found <= 4) || found == 8)
            {
                Color old = GUI.color; float time = Time.unscaledTime;
                for (int i = 0; i < 12; i++)
                {
                    // Each of the 12 sparks runs its own 0..1 life cycle at a slightly different
                    // speed and phase, so they never pulse together.
                    float life = Mathf.Repeat(time * (.11f + i * .004f) + i * .317f, 1);
                    float angle = i * 2.4f + time * .2f;
                    // On a back the sparks are spread across the width and rise from 0.92 to 0.08
                    // of the height; on an avatar they circle the center at radius 0.39.
                    float x = back ? .12f + .76f * Mathf.Repeat(i * .617f, 1) : .5f + .39f * Mathf.Cos(angle);
                    float y = back ? .92f - .84f * life : .5f + .39f * Mathf.Sin(angle);
                    // Raising sin to the fourth power keeps sparks near invisible for most of
                    // their cycle, peaking at mid-life.
                    float fade = Mathf.Pow(Mathf.Sin(Mathf.PI * life), 4);
                    float size = w * (.06f + .16f * fade);
                    // GUI.color tints everything drawn after it, so it is multiplied from the
                    // saved color and restored after the loop.
                    GUI.color = old * new Color(1, .91f, .65f, .95f * fade);
                    MacInterface.DrawTexture(new Rect(target.x + x * w - size / 2,
                        target.y + y * h - size / 2, size, size), Spark(), ScaleMode.StretchToFill, true);
                }
                GUI.color = old;
            }
            return true;
        }
    }

    [Serializable]
    internal sealed class ShopOffer
    {
        public string id, name, description, quote, avatar, back, card;
        public bool owned, ownsAvatar, ownsBack;
        public PackOdds[] odds;
        public int group, age, element, cosmic;
        public int gold, gems, cents;
        public int stock, list, price;
        public Contents[] contents;
        /// <summary>
        /// True only when a quote exists and every odds set lists both guaranteed slots and
        /// chances; one incomplete set hides all odds.
        /// </summary>
        public bool HasOdds
        {
            get { return !string.IsNullOrEmpty(quote) && odds != null && odds.Length != 0 && odds.All(
                set => set.guaranteed != null && set.guaranteed.Length != 0 &&
                       set.chances != null && set.chances.Length != 0); }
        }
        /// <summary>
        /// Chooses the purchase endpoint from group; any other group maps to deck-upgrade for the
        /// "vault" id and to the username endpoint otherwise.
        /// </summary>
        public string Route
        {
            get { return group == 0 ? "/api/collection/pack" : group == 4 ? "/api/collection/portrait"
                : group == 5 ? "/api/collection/back" : group == 1 ? "/api/collection/buy-starter"
                : group == 3 ? "/api/payments/checkout" : group == 6 ? "/api/collection/character"
                : group == 7 ? "/api/collection/battlefield"
                : (id == "vault" ? "/api/collection/deck-upgrade" : "/api/players/username"); }
        }
        [Serializable] public sealed class PackOdds
        {
            public string name;
            public int packs;
            public Slot[] guaranteed, chances;
        }
        [Serializable] public sealed class Slot { public string name; public int count; public double percent; }
        [Serializable] public sealed class Contents { public string card; public int count; }
    }

    [Serializable]
    internal sealed class ShopOrder
    {
        public string key, tier, starter, bundle, currency;
        public string name, id, quote;
    }

    [Serializable]
    internal sealed class ShopReply
    {
        public ShopOffer[] offers, characterBundles;
        public bool checkoutEnabled, credited, alreadyOwned, canCancel;
        public Balance wallet;
        public Checkout latestCredit, pending, checkout;
        public Receipt[] packs;
        public Receipt pack;
        public StarterPurchase purchase;

        [Serializable] public sealed class Balance { public long gold; public long gems; }
        [Serializable] public sealed class StarterPurchase { public bool deckSaved; }
        [Serializable] public sealed class Checkout
        {
            public string id, url, status, bundle;
            public int cents, gems;
            public bool credited, refunded;
            /// <summary>
            /// An open checkout needs an id and must be neither credited nor refunded nor in a
            /// canceled, failed or refunded-review status.
            /// </summary>
            public bool Open { get { return !string.IsNullOrEmpty(id) && !credited && !refunded &&
                status != "canceled" && status != "failed" && status != "refunded-review"; } }
            public void Launch()
            {
                Uri uri;
                // The link is opened only when it is absolute https on the default port with no
                // user info and its host is one of the three listed; otherwise AccountError is
                // thrown and nothing opens.
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                    !uri.IsDefaultPort || uri.UserInfo.Length > 0 || !new[] { "square.link", "checkout.square.site", "connect.squareup.com" }.Contains(uri.Host))
                    throw new AccountError(0, "Checkout link unavailable. Refresh the shop.");
                Application.OpenURL(uri.AbsoluteUri);
            }
        }
        [Serializable] public sealed class Receipt
        {
            public string id, tier, name;
            public bool opened;
            public string[] cards;
        }
    }
}
