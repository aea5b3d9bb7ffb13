/*
 * Keeps one cloned tooltip object that shows an equipment comparison next to the game's visible
 * item tooltip. Refresh shows or hides it per call; Show rebuilds the text only when the key from
 * Comparison.Hash changes, but reorders, positions and stamps the frame on every successful call.
 * Watch hides the clone once more than two frames pass without a successful Show, or when the
 * plugin is switched off. All state is static: the clone, its prefab, its two text components, the
 * last key and the last laid-out tooltip.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GC.Client.Compare
{
  /// <summary>
  /// The comparison tooltip: a clone of the game's tooltip prefab, shown
  /// beside the tooltip of the hovered item.
  /// </summary>
  internal static class Panel
  {
    /// <summary>
    /// Any exception clears the cached key and content so the next call rebuilds, hides the panel,
    /// and logs only the first exception, since reported is never reset.
    /// </summary>
    internal static void Refresh(UITooltip current)
    {
      try
      {
        if (!Show(current)) Hide();
      }
      catch (Exception exception)
      {
        hash = 0; hasContent = false; Hide();
        if (!reported)
        {
          reported = true;
          Plugin.Log.LogWarning(string.Format("Ausrüstungs-Vergleich: {0}", exception));
        }
      }
    }

    internal static void Hide()
    {
      // Acting only on an active panel means RestoreComparison runs once per hide, not on every
      // call.
      if (root != null && root.activeSelf)
      {
        root.SetActive(false);
        EpicLootLink.RestoreComparison();
      }
    }

    /// <summary>
    /// Hides the panel when the plugin is off or when it has not been shown
    /// for more than two frames.
    /// </summary>
    internal static void Watch()
    {
      if (root == null || !root.activeSelf) return;
      // Shown at frame 100, the panel stays through frames 101 and 102 and is hidden at 103,
      // because 103 - 100 = 3 > 2.
      if (!Plugin.Enabled.Value || Time.frameCount - shownFrame > 2)
      {
        root.SetActive(false);
        EpicLootLink.RestoreComparison();
      }
    }

    static bool Show(UITooltip current)
    {
      GameObject main = UITooltip.m_tooltip;
      Player player = Player.m_localPlayer;
      if (main == null || !main.activeInHierarchy || player == null || !Plugin.Wanted)
      {
        // Clearing laidOut makes the next Place rebuild the source tooltip's layout again.
        laidOut = null;
        return false;
      }
      ItemDrop.ItemData item = Hover.Of(current);
      if (item == null || !Comparison.Possible(item)) return false;
      if (!Ensure(current, main)) return false;

      int key = Comparison.Hash(player, item);
      if (key != hash)
      {
        // The key is stored only after Build returns, so an exception inside Build leaves hash at
        // 0 and forces a rebuild next time.
        hash = 0; hasContent = false;
        hasContent = Comparison.Build(player, item, out string heading, out string text);
        hash = key;
        if (hasContent)
        {
          // Activated before the text is set so that the forced layout rebuild measures an active
          // box.
          root.SetActive(true);
          topic.text = Localization.instance.Localize(heading);
          body.text = Localization.instance.Localize(text);
          if (root.transform.GetChild(0) is RectTransform box) LayoutRebuilder.ForceRebuildLayoutImmediate(box);
        }
      }
      if (!hasContent) return false;
      // With an unchanged key the panel may have been hidden by Watch or Hide; it is reactivated
      // without rebuilding text.
      if (!root.activeSelf) root.SetActive(true);
      Order(main);
      Place(main);
      EpicLootLink.HideComparison();
      shownFrame = Time.frameCount;
      return true;
    }

    static bool Ensure(UITooltip current, GameObject main)
    {
      GameObject prefab = current.m_tooltipPrefab;
      if (prefab == null) return false;
      Transform layer = main.transform.parent;
      // A new prefab replaces the clone, destroying the old one first so only one clone exists;
      // hash is reset because the new clone has no text yet.
      if (root == null || source != prefab)
      {
        if (root != null) UnityEngine.Object.Destroy(root);
        root = UnityEngine.Object.Instantiate(prefab, layer, false);
        root.name = "GC_CompareTooltip";
        source = prefab;
        hash = 0;
        // Turning off raycasts on every graphic and the canvas group keeps the clone from catching
        // pointer events over it.
        foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        CanvasGroup group = root.GetComponent<CanvasGroup>();
        if (group == null) group = root.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;
        topic = Child(root.transform, "Topic");
        body = Child(root.transform, "Text");
        root.SetActive(false);
      }
      else if (root.transform.parent != layer)
      {
        // Following the tooltip to a new parent keeps both as siblings, which Order depends on.
        root.transform.SetParent(layer, false);
      }
      return topic != null && body != null && root.transform.childCount > 0;
    }

    static TMP_Text Child(Transform parent, string name)
    {
      Transform found = Utils.FindChild(parent, name);
      return found == null ? null : found.GetComponent<TMP_Text>();
    }

    /// <summary>
    /// Keeps the panel before the source tooltip among their common parent's
    /// children, so that it is drawn below it.
    /// </summary>
    static void Order(GameObject main)
    {
      Transform panel = root.transform;
      // With main at index 3 and the panel at 5, the panel moves to 3 and main shifts to 4;
      // earlier siblings are drawn first.
      if (panel.parent != main.transform.parent) return;
      int mainIndex = main.transform.GetSiblingIndex();
      if (panel.GetSiblingIndex() > mainIndex) panel.SetSiblingIndex(mainIndex);
    }

    /// <summary>
    /// Puts the panel beside the source tooltip on the side away from the
    /// pointer, shrinks it to the screen height if needed and keeps it on
    /// screen.
    /// </summary>
    static void Place(GameObject main)
    {
      Transform panel = root.transform;
      if (main.transform.childCount == 0) return;
      if (!(main.transform.GetChild(0) is RectTransform content)) return;
      if (!(panel.GetChild(0) is RectTransform box)) return;
      // The source tooltip's layout is rebuilt once per distinct tooltip object, so its measured
      // corners are current.
      if (main != laidOut)
      {
        laidOut = main;
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
      }

      // World corners come in the order bottom-left, top-left, top-right, bottom-right, so 0 and 2
      // give left and right and 1 gives the top.
      content.GetWorldCorners(Corners);
      float anchorLeft = Corners[0].x;
      float anchorRight = Corners[2].x;
      float anchorTop = Corners[1].y;

      // Resetting scale first makes width and height the unsqueezed size.
      panel.localScale = Vector3.one;
      box.GetWorldCorners(Corners);
      float width = Corners[2].x - Corners[0].x;
      float height = Corners[1].y - Corners[0].y;
      if (width < 1f || height < 1f) return;

      // Gaps scale with the canvas: a parent lossy scale of 2 gives a 12-unit gap and a 32-unit
      // pointer gap.
      float scale = panel.parent != null ? panel.parent.lossyScale.x : 1f;
      float gap = 6f * scale;
      float band = Screen.height - 2f * gap;
      if (height > band)
      {
        // On a 1080-pixel screen with gap 6, band is 1068; a 1500-high box gets squeeze 0.712, but
        // never below 0.5, so a very tall box can still exceed the screen.
        float squeeze = Mathf.Max(0.5f, band / height);
        panel.localScale = new Vector3(squeeze, squeeze, 1f);
        width *= squeeze;
        height *= squeeze;
      }

      // Without a mouse the aim is the tooltip's centre, which always picks the right-hand side
      // first.
      float aim = ZInput.IsMouseActive() ? ZInput.pointerPosition.x : (anchorLeft + anchorRight) / 2f;
      float pointerGap = 16f * scale;
      float left;
      // The panel goes on the side away from the pointer and flips to the other side, clear of the
      // pointer, if it would leave the screen.
      if ((anchorLeft + anchorRight) / 2f >= aim)
      {
        left = anchorRight + gap;
        if (left + width > Screen.width) left = Mathf.Min(anchorLeft, aim - pointerGap) - gap - width;
      }
      else
      {
        left = anchorLeft - gap - width;
        if (left < 0f) left = Mathf.Max(anchorRight, aim + pointerGap) + gap;
      }
      // Clamped so the left edge stays within 0 and screen width minus width; top follows the
      // tooltip's top but is kept at least height above the bottom.
      left = Mathf.Clamp(left, 0f, Mathf.Max(0f, Screen.width - width));
      float top = Mathf.Clamp(anchorTop, Mathf.Min(height, Screen.height), Screen.height);

      // Corners are re-read after any squeeze, and the panel is shifted by the gap between the
      // wanted and actual top-left corner.
      box.GetWorldCorners(Corners);
      panel.position += new Vector3(left - Corners[1].x, top - Corners[1].y, 0f);
    }

    static GameObject root;
    static GameObject source;
    static TMP_Text topic;
    static TMP_Text body;
    /// <summary>
    /// Zero means no content has been built for the current clone.
    /// </summary>
    static int hash;
    static bool hasContent;
    static bool reported;
    static GameObject laidOut;

    /// <summary>
    /// Starting far in the past keeps the frame test true until the first successful Show.
    /// </summary>
    static int shownFrame = -10;

    /// <summary>
    /// Shared buffer for GetWorldCorners; Place overwrites it between the tooltip and panel
    /// measurements.
    /// </summary>
    static readonly Vector3[] Corners = new Vector3[4];
  }
}
