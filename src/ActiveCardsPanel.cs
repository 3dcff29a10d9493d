/*
 * Builds an upgrade-card panel inside the game's escape menu from the player's upgrade counts.
 * Show calls Build on first use, then rebuilds the card grid only when some card's stack count has
 * changed. Each card's hover handlers write into one shared description box, and Destroy drops the
 * whole hierarchy so the next Show builds it again.
 */
namespace RoguelikeUpgrades;

using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Native-styled escape-menu panel listing the active upgrade cards.</summary>
public sealed class ActiveCardsPanel
{
    /// <summary>
    /// signature is the last rendered id:count string; entries tracks every object made under rows
    /// so a rebuild can remove them.
    /// </summary>
    GameObject root; TMP_Text description; Transform rows; string signature; TMP_Text sample;
    Button native; readonly List<GameObject> entries = new List<GameObject>();

    public void Hide() { if (root != null) root.SetActive(false); }

    public void Show(EscapeMenu menu, PlayerUpgrades state)
    {
        if (root == null) Build(menu);
        root.SetActive(true);
        string next = "";
        // Every catalog card contributes, zero counts included, so the string changes whenever any
        // stack count changes; a null state reads as all zeros.
        foreach (Card card in Catalog.All) next += card.Id + ":" + (state == null ? 0 : state.Count(card.Id)) + ";";
        if (next == signature) return;
        signature = next;
        // Deactivating first hides old entries at once, since Unity's Destroy only takes effect at
        // the end of the frame.
        foreach (GameObject entry in entries) { entry.SetActive(false); UnityEngine.Object.Destroy(entry); }
        entries.Clear();
        description.text = "Hover over a card to see its description.";

        int shown = 0;
        foreach (Card card in Catalog.All)
        {
            int stacks = state == null ? 0 : state.Count(card.Id);
            if (stacks == 0) continue;
            GameObject node = Node(card.Id, rows); var rect = node.GetComponent<RectTransform>();
            // Three columns on a 136 by 126 pitch: the fifth card (shown = 4) sits in column 1,
            // row 1, at (144, -126).
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0,1); rect.anchoredPosition = new Vector2(8 + shown % 3 * 136, -(shown / 3 * 126));
            rect.sizeDelta = new Vector2(120,120);
            // Common is green, Rare blue, and any other rarity purple; the face uses it at 20%
            // alpha under a solid outline.
            Color rarity = card.Rarity == Rarity.Common ? new Color(.3f,.65f,.35f) : card.Rarity == Rarity.Rare ? new Color(.3f,.5f,.85f) : new Color(.6f,.35f,.85f);
            Image face=node.AddComponent<Image>(); face.color=new Color(rarity.r,rarity.g,rarity.b,.20f); var frame=node.AddComponent<Outline>(); frame.effectColor=rarity; frame.effectDistance=new Vector2(2,2);
            var button=node.AddComponent<Button>(); button.targetGraphic=face;
            // The icon is drawn when artwork exists; otherwise the card's name fills the tile.
            Sprite art=CardArtwork.Icon(card.Id);
            if(art!=null){var icon=Node("Icon",node.transform).AddComponent<Image>(); Position(icon.rectTransform,8,-8,104,104); icon.sprite=art; icon.preserveAspect=true; icon.color=Color.white;icon.raycastTarget=false;}
            else{var missing=Text(node.transform,"PendingIcon"); Fill(missing.rectTransform);missing.fontSize=17;missing.alignment=TextAlignmentOptions.Center;missing.margin=new Vector4(8,8,8,8);missing.text=card.Name;}
            if(stacks>1){var count=Text(node.transform,"Stacks");Position(count.rectTransform,78,-5,36,24);count.fontSize=20;count.alignment=TextAlignmentOptions.TopRight;count.text="x"+stacks;}
            // Hovering writes the bolded name and description into the shared text box; leaving
            // restores the prompt.
            Card current=card;var hover=node.AddComponent<CardHover>();hover.Enter=()=>description.text="<b>"+current.Name+"</b>\n"+current.Description;hover.Exit=()=>description.text="Hover over a card to see its description.";
            entries.Add(node); shown++;
        }
        // With no stacked cards the grid shows a message, kept in entries so the next rebuild
        // removes it.
        if (shown == 0) {GameObject empty=Node("NoCards",rows);var message=empty.AddComponent<TextMeshProUGUI>();Style(message);message.fontSize=21;Fill(message.rectTransform);message.text="No active upgrades yet."; entries.Add(empty);}
    }

    void Build(EscapeMenu menu)
    {
        signature = null; entries.Clear();
        // Reads the menu's private _canvasGroup field by reflection; without it, the panel
        // attaches to the menu's own transform.
        var group = (CanvasGroup)AccessTools.Field(typeof(EscapeMenu), "_canvasGroup").GetValue(menu);
        Transform parent = group != null ? group.transform : menu.transform;
        // The first text found, inactive ones included, supplies the font and colour that Style
        // copies.
        sample = parent.GetComponentInChildren<TMP_Text>(true);
        native = parent.GetComponentInChildren<Button>(true);
        root = Node("RoguelikeActiveCards", parent);
        var r = root.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = r.pivot = new Vector2(1f,.5f);
        r.anchoredPosition = new Vector2(-28f,0f); r.sizeDelta = new Vector2(448f,790f);
        var image = root.AddComponent<Image>(); var existing = parent.GetComponent<Image>();
        // Copies the parent's background sprite and tint when it has an Image.
        if (existing != null) {image.sprite = existing.sprite; image.type = existing.type; image.color = existing.color;} else image.color = new Color(.08f,.10f,.09f,.96f);

        var heading = Text(root.transform, "Heading"); heading.text = "ACTIVE CARDS"; heading.fontSize = 30f; heading.alignment = TextAlignmentOptions.MidlineLeft;
        Position(heading.rectTransform,20,-18,408,45);
        var rows = Node("Cards",root.transform);
        Position(rows.GetComponent<RectTransform>(),20,-74,408,510);
        this.rows = rows.transform;
        description = Text(root.transform,"Description"); description.fontSize=21; description.alignment=TextAlignmentOptions.TopLeft; description.enableAutoSizing=true; description.fontSizeMin=17; description.fontSizeMax=21;
        Position(description.rectTransform,20,-603,408,165);
        root.SetActive(false);
    }

    TMP_Text Text(Transform parent,string name){var o=Node(name,parent);var t=o.AddComponent<TextMeshProUGUI>();Style(t);return t;}
    /// <summary>
    /// Text never catches raycasts, so it doesn't block hover events on the card buttons beneath.
    /// </summary>
    void Style(TMP_Text text){if(sample!=null){text.font=sample.font;text.fontSharedMaterial=sample.fontSharedMaterial;text.color=sample.color;}else text.color=Color.white;text.richText=true;text.raycastTarget=false;}
    static GameObject Node(string name, Transform parent){var o=new GameObject(name,typeof(RectTransform));o.transform.SetParent(parent,false);return o;}
    /// <summary>
    /// Top-left anchor and pivot make x and y offsets from the parent's top-left corner, with
    /// negative y going down.
    /// </summary>
    static void Position(RectTransform r,float x,float y,float w,float h){r.anchorMin=r.anchorMax=r.pivot=new Vector2(0,1);r.anchoredPosition=new Vector2(x,y);r.sizeDelta=new Vector2(w,h);}
    static void Fill(RectTransform r){r.anchorMin=Vector2.zero;r.anchorMax=Vector2.one;r.offsetMin=r.offsetMax=Vector2.zero;}

    public void Destroy(){if(root!=null)UnityEngine.Object.Destroy(root);root=null;signature=null;entries.Clear();}
}
