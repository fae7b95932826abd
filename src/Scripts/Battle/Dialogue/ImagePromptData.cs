/*
 * Pairs a marker string with prompt data from ImagePromptHolder and exposes that data's Body text
 * directly.
 */
using Base.GenericEvents;
using UnityEngine;

public struct ImagePromptData
{
	public string _marker;
	public ImagePromptHolder.ImagePromptData _promptData;
	public string Body { get { return _promptData.Body; } }
	
	public ImagePromptData( string marker, ImagePromptHolder.ImagePromptData promptData )
	{
		_marker = marker;
		_promptData = promptData;
	}
}
