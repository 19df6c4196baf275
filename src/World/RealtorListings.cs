/*
 * Adds expansion properties as choices to the realtor's sell-property conversation and removes
 * them again. Add copies a template choice and links the copy to the template's target node. Each
 * addition is recorded so Clear can strip the choice by code and the link by guid.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Dialogue;

namespace MapExpansions.World;

internal static class RealtorListings
{
	private const string ConversationName = "Realtor_SellProperty";

	/// <summary>
	/// The template and duplicate checks search both nodes, and the first template found is used.
	/// </summary>
	private static readonly string[] ChoiceNodes = { "PROPERTY_CHOICE", "BUSINESS_CHOICE" };

	private static readonly List<(Conversation conversation, string code, string choiceGuid)> Added = new();

	private static Conversation Find()
	{
		// FindObjectsOfTypeAll also returns loaded assets that are not in a scene; the first
		// object with the expected name is used.
		foreach (UnityEngine.Object item in UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.Of<Conversation>()))
		{
			Conversation conversation = item.TryCast<Conversation>();
			if (conversation != null && conversation.name == ConversationName)
			{
				return conversation;
			}
		}
		return null;
	}

	public static void Add(string expansionId, PropertyDefinition d)
	{
		Conversation conversation = Find();
		if (conversation == null)
		{
			Core.Log.Error($"realtor: conversation '{ConversationName}' is not loaded; Ray does not offer '{d.Code}'");
			return;
		}
		DialogueNodeData templateNode = null;
		DialogueChoiceData templateChoice = null;
		foreach (string label in ChoiceNodes)
		{
			DialogueNodeData node = conversation.GetDialogueNodeByLabel(label);
			if (node?.choices == null)
			{
				Core.Log.Warning($"realtor: '{ConversationName}' has no node '{label}'");
				continue;
			}
			for (int j = 0; j < node.choices.Length; j++)
			{
				// A code already offered in either node stops Add before anything changes.
				// Template labels match case-insensitively.
				if (node.choices[j].ChoiceLabel == d.Code)
				{
					Core.Log.Warning("realtor: Ray already offers '" + d.Code + "'");
					return;
				}
				if (templateChoice == null && string.Equals(node.choices[j].ChoiceLabel, d.Template, StringComparison.OrdinalIgnoreCase))
				{
					templateNode = node;
					templateChoice = node.choices[j];
				}
			}
		}
		NodeLinkData templateLink = templateChoice != null ? conversation.GetLink(templateChoice.Guid) : null;
		// Without the template's link the copy would lead nowhere, so nothing is added.
		if (templateLink == null)
		{
			Core.Log.Error($"realtor: Ray has no '{d.Template}' choice with a link; he does not offer '{d.Code}'");
			return;
		}
		Il2CppReferenceArray<DialogueChoiceData> choices = templateNode.choices;
		DialogueChoiceData choice = templateChoice.GetCopy();
		// The copy gets its own guid, built from the expansion id and the property id, so its link
		// does not collide with the template's.
		choice.Guid = Places.StableGuid(expansionId, "realtor-choice", d.Id).ToString();
		choice.ChoiceLabel = d.Code;
		choice.ChoiceText = string.IsNullOrEmpty(d.RealtorText) ? d.Name + " (<PRICE>)" : d.RealtorText;
		// Inserts before the last existing choice: with 4 choices, insertAt is 3, and the new
		// array holds the first three, the new choice, then the old last one.
		int insertAt = Math.Max(0, choices.Length - 1);
		Il2CppReferenceArray<DialogueChoiceData> extended = new Il2CppReferenceArray<DialogueChoiceData>(choices.Length + 1);
		int source = 0;
		for (int k = 0; k < extended.Length; k++)
		{
			extended[k] = k != insertAt ? choices[source++] : choice;
		}
		templateNode.choices = extended;
		// The new link mirrors the template's source and target but starts from the new choice's
		// guid.
		conversation.NodeLinks.Add(new NodeLinkData
		{
			BaseDialogueOrBranchNodeGuid = templateLink.BaseDialogueOrBranchNodeGuid,
			BaseChoiceOrOptionGUID = choice.Guid,
			TargetNodeGuid = templateLink.TargetNodeGuid
		});
		Added.Add((conversation, d.Code, choice.Guid));
		Core.Log.Msg($"realtor: Ray offers '{d.Code}' as \"{choice.ChoiceText}\" in '{templateNode.DialogueNodeLabel}' (choice {insertAt + 1} of {extended.Length})");
	}

	public static void Clear()
	{
		foreach (var (conversation, code, choiceGuid) in Added)
		{
			if (conversation == null)
			{
				continue;
			}
			// Drops every choice with the recorded code from both nodes, whichever node it was
			// inserted into.
			foreach (string label in ChoiceNodes)
			{
				DialogueNodeData node = conversation.GetDialogueNodeByLabel(label);
				if (node?.choices == null)
				{
					continue;
				}
				List<DialogueChoiceData> list = new List<DialogueChoiceData>();
				for (int j = 0; j < node.choices.Length; j++)
				{
					if (node.choices[j].ChoiceLabel != code)
					{
						list.Add(node.choices[j]);
					}
				}
				Il2CppReferenceArray<DialogueChoiceData> kept = new Il2CppReferenceArray<DialogueChoiceData>(list.Count);
				for (int k = 0; k < list.Count; k++)
				{
					kept[k] = list[k];
				}
				node.choices = kept;
			}
			// Iterating backward keeps RemoveAt from shifting entries not yet visited.
			for (int i = conversation.NodeLinks.Count - 1; i >= 0; i--)
			{
				if (conversation.NodeLinks[i].BaseChoiceOrOptionGUID == choiceGuid)
				{
					conversation.NodeLinks.RemoveAt(i);
				}
			}
		}
		if (Added.Count > 0)
		{
			Core.Log.Msg($"realtor: {Added.Count} expansion properties taken off Ray's list");
		}
		Added.Clear();
	}
}
