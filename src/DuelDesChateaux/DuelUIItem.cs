/*
 * Holds one UI entry's texts, buttons and images, and switches its background tint, plus the
 * optional marker and outline, between the selected and normal states.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
public class DuelUIItem:MonoBehaviour
{
public Text title;
public Text body;
public Text actionText;
public Button primary;
public Button secondary;
public Image background;
public Image artwork;
public Image selectionMarker;
public Outline selectionOutline;
public Color normalTint=Color.white;
public Color selectedTint=Color.white;
public void Highlight(bool selected)
{
background.color=selected?selectedTint:normalTint;
if(selectionMarker)selectionMarker.enabled=selected;
if(selectionOutline)selectionOutline.enabled=selected;
}
}
}
