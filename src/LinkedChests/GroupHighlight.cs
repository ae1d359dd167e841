/*
 * Each Update recomputes the tinted containers: the selected one in orange, plus, while Alt is
 * held, every member of the hovered container's link group when it has more than one, orange for
 * an unlinked first member and green otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using GC.Shared;
using UnityEngine;

namespace GC.ValheimPlusPlus.LinkedChests
{
  internal static class GroupHighlight
  {
    private static readonly List<(GameObject, Color)> Wanted = new List<(GameObject, Color)>();
    private static readonly List<GameObject> Marked = new List<GameObject>();

    public static void Update(Container hovered, Container selected)
    {
      List<(GameObject, Color)> want = Wanted; want.Clear();
      bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

      if (selected != null) want.Add((selected.gameObject, new Color(1f, 0.55f, 0.15f)));
      if (alt && hovered != null)
      {
        List<Container> group = Links.Group(hovered, false);
        if (group.Count > 1)
          for (int i = 0; i < group.Count; i++)
          {
            bool free = i == 0 && !Links.HasLink(group[i]);
            want.Add((group[i].gameObject,
              free ? new Color(1f, 0.55f, 0.15f) : new Color(0.3f, 1f, 0.35f)));
          }
      }

      // Objects tinted on the last call but no longer wanted are reset before the new set is
      // tinted and remembered.
      foreach (GameObject go in Marked)
        if (go != null && want.All(w => w.Item1 != go)) Gc.ResetHighlight(go);
      Marked.Clear();
      foreach ((GameObject go, Color tint) in want) { Gc.Highlight(go, tint); Marked.Add(go); }
    }
  }
}
