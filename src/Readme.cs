/*
 * Holds an icon, a title and a list of sections, each with a heading, text, link text and URL,
 * shown as an inspector readme.
 */
using System;
using UnityEngine;

/// <summary>
/// This scriptable object will be displayed as a 'readme' in the inspector.
/// </summary>
public class Readme : ScriptableObject
{
	public Texture2D icon;
	public string title;
	public Section[] sections;
	public bool loadedLayout;

	[Serializable]
	public class Section
	{
		public string heading, text, linkText, url;
	}
}
