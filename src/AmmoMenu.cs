/*
 * Builds and drives an ammo picker drawn inside the player HUD. Get creates one instance under the
 * first active PlayerHUD it finds, and Build makes every UI object once, borrowing the HUD's
 * sprites and fonts, then hides it. Open fills the entry list with the regular round (null)
 * followed by the weapon's choices, picks the starting highlight, shows the menu and redraws. Move
 * shifts the highlight, and Close clears Weapon and hides the menu. Redraw maps the entries onto
 * nine reused slots and fills the card from the highlighted entry, while regular-round icons are
 * cached per pool in a static dictionary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImprovisedAmmo
{
    // the ammo menu, built from the hud's own sprites and fonts and drawn into the hud
    internal class AmmoMenu : MonoBehaviour
    {
        /// <summary>
        /// The single live menu; OnDestroy clears it so the next Get builds a fresh one under the
        /// current HUD.
        /// </summary>
        public static AmmoMenu Instance;

        // icon of the regular round per pool, looked up once
        private static readonly Dictionary<WorldResources, Sprite> regularIcons = new Dictionary<WorldResources, Sprite>();

        /// <summary>
        /// Build creates exactly this many slots, and Redraw's index - 4 keeps the highlight in
        /// slot 4, the middle of nine.
        /// </summary>
        private const int VisibleSlots = 9;
        /// <summary>
        /// Slot pitch is SlotW + Spacing = 64 px.
        /// </summary>
        private const float SlotW = 56f;
        private const float SlotH = 55f;
        private const float Spacing = 8f;
        /// <summary>
        /// Used as a negative sizeDelta on a stretched child, so the icon is 17 px smaller in each
        /// axis, 8.5 px per side.
        /// </summary>
        private const float IconInset = 17f;
        private const float CardSize = 112f;
        private const float CardArt = 96f;
        /// <summary>
        /// Top edge of the slot strip relative to the root, below the card, name and info lines.
        /// </summary>
        private const float StripTop = -200f;

        /// <summary>
        /// The UI pieces of one strip cell, refilled on every Redraw rather than rebuilt.
        /// </summary>
        private class Slot
        {
            public RectTransform Rt;
            public Image Frame;
            public Image Icon;
            public Image Selected;
            public TextMeshProUGUI Count;
        }

        private readonly List<Slot> slots = new List<Slot>();
        private RectTransform root;
        private RectTransform strip;
        private Image card;
        private Image cardArt;
        private TextMeshProUGUI nameText;
        private TextMeshProUGUI infoText;
        private TextMeshProUGUI posText;
        private PlayerHUD hud;

        /// <summary>
        /// Entry 0 is always null, standing for the regular round.
        /// </summary>
        private readonly List<AmmoDef> entries = new List<AmmoDef>();
        private WorldResources pool;
        /// <summary>
        /// Index into entries, kept within 0..entries.Count-1 by Open and Move.
        /// </summary>
        private int index;

        public Weapon Weapon { get; private set; }
        public bool IsOpen => root != null && root.gameObject.activeSelf;
        /// <summary>
        /// Returns null both before the first Open and when the regular round is highlighted.
        /// </summary>
        public AmmoDef Highlighted => entries.Count == 0 ? null : entries[index];

        // created on first use, parented under the hud
        public static AmmoMenu Get()
        {
            // Returns null while no active PlayerHUD exists, so callers must handle a missing
            // menu.
            if (Instance != null) return Instance;
            PlayerHUD hud = UnityEngine.Object.FindAnyObjectByType<PlayerHUD>(FindObjectsInactive.Exclude);
            if (hud == null) return null;
            GameObject go = new GameObject("ImprovisedAmmoMenu", typeof(RectTransform));
            go.transform.SetParent(hud.transform, false);
            Instance = go.AddComponent<AmmoMenu>();
            // hud must be set before Build, which reads its sprites and fonts.
            Instance.hud = hud;
            Instance.Build();
            return Instance;
        }

        public void Open(Weapon w, WorldResources ammoPool)
        {
            Weapon = w;
            pool = ammoPool;
            entries.Clear();
            entries.Add(null); // regular round
            entries.AddRange(Improvised.Choices(w));
            // IndexOf gives -1 when the current selection is not among the choices; Max turns that
            // into 0, the regular round.
            index = Mathf.Max(0, entries.IndexOf(Improvised.Selected(w)));
            transform.SetAsLastSibling(); // draw over the rest of the hud
            root.gameObject.SetActive(true);
            Redraw();
            Plugin.Sound(UISounds.UpgradeUnlock);
        }

        public void Move(int delta)
        {
            // No wrap-around: at either end the clamp leaves index unchanged, and neither a redraw
            // nor a tick sound follows.
            if (!IsOpen || entries.Count == 0) return;
            int next = Mathf.Clamp(index + delta, 0, entries.Count - 1);
            if (next == index) return;
            index = next;
            Redraw();
            Plugin.Sound(UISounds.SliderTick);
        }

        public void Close()
        {
            Weapon = null;
            if (root != null) root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Falls back to the game's yellow when no HUD is attached.
        /// </summary>
        private Color HudColor => hud != null ? hud._lastHUDColor : SulfurConstants.COLOR_SulfurYellow;

        private void Redraw()
        {
            Color c = HudColor;
            // Worked example: 12 entries with index 10 gives first = Clamp(6, 0, 3) = 3, so
            // entries 3..11 show and the highlight sits in slot 7; index 2 gives first = 0.
            int shown = Mathf.Min(entries.Count, VisibleSlots);
            // the strip scrolls to keep the highlight in the middle slot where it can
            int first = Mathf.Clamp(index - 4, 0, Mathf.Max(0, entries.Count - VisibleSlots));
            // With nine slots: 9*56 + 8*8 = 568 px, so the first slot's left edge is at -284.
            float width = shown * SlotW + (shown - 1) * Spacing;

            // Slots past the entry count are hidden instead of destroyed.
            for (int i = 0; i < slots.Count; i++)
            {
                Slot s = slots[i];
                int entry = first + i;
                bool inUse = i < shown;
                s.Rt.gameObject.SetActive(inUse);
                if (!inUse) continue;
                // Slot pivots are top-left, so x is the left edge and starting at -width/2 centres
                // the row.
                s.Rt.anchoredPosition = new Vector2(-width / 2f + i * (SlotW + Spacing), 0f);
                AmmoDef a = entries[entry];
                bool highlighted = entry == index;
                s.Icon.sprite = Icon(a);
                s.Icon.enabled = s.Icon.sprite != null;
                // Entries that are not highlighted are drawn at 75% opacity.
                s.Icon.color = new Color(1f, 1f, 1f, highlighted ? 1f : 0.75f);
                s.Frame.color = c;
                s.Selected.color = c;
                s.Selected.enabled = highlighted;
                s.Count.text = Rounds(a).ToString();
                s.Count.color = c;
            }

            AmmoDef hl = Highlighted;
            cardArt.sprite = Icon(hl);
            cardArt.enabled = cardArt.sprite != null;
            nameText.text = Name(hl);
            nameText.color = c;
            infoText.text = hl == null ? L.Get("menu.regular.hint") : Plugin.Traits(pool, hl);
            // The position line appears only when there are more entries than slots; index + 1
            // makes it 1-based.
            posText.gameObject.SetActive(entries.Count > VisibleSlots);
            posText.text = L.Format("menu.position", index + 1, entries.Count);
            posText.color = c;
        }

        private Sprite Icon(AmmoDef a)
        {
            if (a == null) return RegularIcon(pool);
            // An unresolved item gives a null sprite, and callers then disable the Image.
            ItemDefinition d = AssetAccess.GetAsset(a.Id);
            return d == null ? null : d.artwork;
        }

        // the pool's item artwork, else the icon of its resource
        private static Sprite RegularIcon(WorldResources pool)
        {
            // The cache key is the pool.
            if (regularIcons.TryGetValue(pool, out Sprite cached) && cached != null) return cached;
            Sprite sprite = null;

            // "Resource_NutsBolts" -> ItemIds.NutsBolts
            FieldInfo field = typeof(ItemIds).GetField(pool.ToString().Replace("Resource_", ""), BindingFlags.Public | BindingFlags.Static);
            if (field != null && field.GetValue(null) is ItemId id && id.IsValid)
            {
                ItemDefinition d = AssetAccess.GetAsset(id);
                if (d != null) sprite = d.artwork;
            }
            if (sprite == null)
            {
                // Fallback: the icon of the pool's WorldResource asset.
                WorldResource res = AssetAccess.GetAsset(pool);
                sprite = res != null ? res.icon : null;
            }

            regularIcons[pool] = sprite;
            return sprite;
        }

        private string Name(AmmoDef a)
        {
            if (a == null) return L.Get("alert.regular");
            ItemDefinition d = AssetAccess.GetAsset(a.Id);
            // Without an item definition, the raw Item string from the ammo data is shown.
            return d == null ? a.Item : d.LocalizedDisplayName;
        }

        // rounds available of a type, the regular round counts the carried pool
        private int Rounds(AmmoDef a) => a != null ? Improvised.Available(pool, a) : Weapon != null && Weapon.owner != null ? Weapon.owner.Stats.GetWorldResource(pool) : 0;

        private void Build()
        {
            // The cast holds because Get creates the object with a RectTransform.
            RectTransform menuRect = (RectTransform)transform;
            Stretch(menuRect);

            // borrow the gadget slot sprites from the real hud
            Transform slotbgT = hud.gadget0Icon != null ? hud.gadget0Icon.transform.parent : null;
            Sprite slotbg = slotbgT != null ? slotbgT.GetComponent<Image>()?.sprite : null;
            Image selectedImg = slotbgT != null ? slotbgT.Find("SelectedFrame")?.GetComponent<Image>() : null;
            Sprite selected = selectedImg != null ? selectedImg.sprite : null;
            Sprite panel = hud.consumableTooltipBg != null ? hud.consumableTooltipBg.sprite : null;
            TextMeshProUGUI likeText = hud.consumableTooltipText;
            // Falls back to the tooltip text when the HUD has no color text elements.
            TextMeshProUGUI likeColored = hud.colorTextElements != null && hud.colorTextElements.Length > 0 ? hud.colorTextElements[0] : likeText;

            root = new GameObject("Root", typeof(RectTransform)).GetComponent<RectTransform>();
            root.SetParent(menuRect, false);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = new Vector2(0f, -70f);
            root.sizeDelta = Vector2.zero;

            // description card
            RectTransform cardRect = new GameObject("Card", typeof(RectTransform)).GetComponent<RectTransform>();
            cardRect.SetParent(root, false);
            // Pivot at the top centre: the card hangs 112 px down from the root's centre, the name
            // starts at -118, info at -154 (right under the 36 px name), the strip at -200, and
            // the position line at -261, below the 55 px slots.
            Center(cardRect, new Vector2(0f, 0f), new Vector2(CardSize, CardSize), new Vector2(0.5f, 1f));
            card = cardRect.gameObject.AddComponent<Image>();
            card.sprite = panel;
            card.type = Image.Type.Sliced;
            // Copying the multiplier keeps the sliced borders the same thickness as the HUD
            // tooltip.
            if (hud.consumableTooltipBg != null) card.pixelsPerUnitMultiplier = hud.consumableTooltipBg.pixelsPerUnitMultiplier;
            // Every element has raycastTarget off, so the menu never takes clicks from the HUD
            // beneath.
            card.raycastTarget = false;

            RectTransform artRect = new GameObject("ItemArtwork", typeof(RectTransform)).GetComponent<RectTransform>();
            artRect.SetParent(cardRect, false);
            Center(artRect, Vector2.zero, new Vector2(CardArt, CardArt), new Vector2(0.5f, 0.5f));
            cardArt = artRect.gameObject.AddComponent<Image>();
            cardArt.preserveAspect = true;
            cardArt.raycastTarget = false;

            nameText = Text(root, likeText, 28f, TextAlignmentOptions.Center);
            Center(nameText.rectTransform, new Vector2(0f, -118f), new Vector2(600f, 36f), new Vector2(0.5f, 1f));
            infoText = Text(root, likeColored, 16f, TextAlignmentOptions.Center);
            // Overrides the copied color; Redraw never recolors infoText, so the info line stays
            // white.
            infoText.color = Color.white;
            Center(infoText.rectTransform, new Vector2(0f, -154f), new Vector2(600f, 24f), new Vector2(0.5f, 1f));

            // slot strip below the card
            strip = new GameObject("Slots", typeof(RectTransform)).GetComponent<RectTransform>();
            strip.SetParent(root, false);
            Center(strip, new Vector2(0f, StripTop), Vector2.zero, new Vector2(0.5f, 1f));

            for (int i = 0; i < VisibleSlots; i++)
            {
                Slot s = new Slot();
                s.Rt = new GameObject("Slot" + i, typeof(RectTransform)).GetComponent<RectTransform>();
                s.Rt.SetParent(strip, false);
                s.Rt.anchorMin = s.Rt.anchorMax = new Vector2(0.5f, 1f);
                // Top-left pivot on a top-centre anchor matches the x positions Redraw computes.
                s.Rt.pivot = new Vector2(0f, 1f);
                s.Rt.sizeDelta = new Vector2(SlotW, SlotH);
                s.Frame = Img(s.Rt, "Root", slotbg);
                s.Icon = Img(s.Rt, "Icon", null, new Vector2(-IconInset, -IconInset));
                s.Icon.preserveAspect = true;
                // Created after the icon, so the selection frame draws on top of it.
                s.Selected = Img(s.Rt, "SelectedFrame", selected);
                s.Count = Text(s.Rt, likeColored, 14.5f, TextAlignmentOptions.BottomLeft);
                RectTransform cr = s.Count.rectTransform;
                cr.anchorMin = cr.anchorMax = new Vector2(0f, 1f);
                // Bottom pivot at the slot's top-left corner puts the count label just above the
                // slot.
                cr.pivot = new Vector2(0f, 0f);
                cr.anchoredPosition = new Vector2(10.5f, 0f);
                cr.sizeDelta = new Vector2(SlotW, 18f);
                slots.Add(s);
            }

            posText = Text(root, likeColored, 14.5f, TextAlignmentOptions.Center);
            Center(posText.rectTransform, new Vector2(0f, -261f), new Vector2(200f, 20f), new Vector2(0.5f, 1f));

            // Hidden until Open.
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Stretched to fill its parent; a negative sizeDelta shrinks it evenly on all sides.
        /// </summary>
        private static Image Img(RectTransform parent, string name, Sprite sprite, Vector2 sizeDelta = default)
        {
            RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = sizeDelta;
            rt.anchoredPosition = Vector2.zero;
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            return img;
        }

        // text styled after an existing tmp element so it takes the hud's font
        private static TextMeshProUGUI Text(Transform parent, TextMeshProUGUI like, float size, TextAlignmentOptions align)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI txt = go.AddComponent<TextMeshProUGUI>();
            if (like != null)
            {
                txt.font = like.font;
                txt.fontSharedMaterial = like.fontSharedMaterial;
                txt.fontStyle = like.fontStyle;
                txt.color = like.color;
            }
            txt.fontSize = size;
            txt.alignment = align;
            txt.raycastTarget = false;
            // No wrapping and overflow on, so text longer than its box runs past the edges instead
            // of breaking into lines.
            txt.textWrappingMode = TextWrappingModes.NoWrap;
            txt.overflowMode = TextOverflowModes.Overflow;
            return txt;
        }

        private static void Center(RectTransform r, Vector2 pos, Vector2 size, Vector2 pivot)
        {
            // Anchored at the parent's centre, so pos is an offset from that centre.
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.pivot = pivot;
            r.sizeDelta = size;
            r.anchoredPosition = pos;
        }

        private static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
        }

        private void OnDestroy()
        {
            // Only clears the static when it still points at this object.
            if (Instance == this) Instance = null;
        }
    }
}
