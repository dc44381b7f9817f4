/*
 * Lazily yields one catalogue edition for each card and finish in Cosmic Convergence, each built
 * from its own Copy() of the card. Standard and holographic editions always appear, while full-art
 * and secret-rare ones appear only when their art texture loads from Resources.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace Valrerex {
public sealed partial class PracticeOpening : MonoBehaviour {
	enum CampaignPage {
		Overview, Intro, Before, Army, After, Complete, Restart
	}

	enum Phase {
		Menu, Versus, Shuffle, Coin, Loading
	}

	enum Section {
		Home, Season, Modes, Ranked, Decks, Queue, Difficulty, Reward, Challenges, Collection, Friends, Conquest, Shop, Packs, Journal, Community
	}

	enum Sheet {
		None, Avatar, Backs, Fields, Match, Mail, Password, Deck, Titles
	}

	internal static IEnumerable<SavedDecks.Edition> CosmicEditions()
	{
		foreach (Card card in CosmicCards())
		{
			string[] array = new string[4] { "", "__holo", "__fullart", "__secret" };
			foreach (string suffix in array)
			{
				Card copy = card.Copy();
				// The id keeps only the name's letters and digits and then adds the suffix, so
				// "Nova Rift" becomes "NovaRift__holo".
				copy.variantId = new string(copy.name.Where(char.IsLetterOrDigit).ToArray()) + suffix;
				// A failed load gives null, which Unity treats as false, so that finish is skipped
				// for this card.
				if ((suffix == "__fullart" || suffix == "__secret") && !Resources.Load<Texture2D>("Cards/Editions/" + EditionArtKey(copy)))
					continue;
				string finish = ((suffix == "") ? "Standard" : ((suffix == "__holo") ? "Holographic" : ((suffix == "__fullart") ? "Full Art" : "Secret Rare")));
				// Full-art and secret editions use their finish label as rarity, while the others
				// take it from Printed.
				yield return new SavedDecks.Edition
				{
					Card = copy, Expansion = "Cosmic Convergence", Finish = finish, Rarity = ((suffix == "__secret" || suffix == "__fullart") ? finish : Printed(copy).rarity)
				};
			}
		}
	}
}
}
