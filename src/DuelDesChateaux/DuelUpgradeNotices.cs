/*
 * Each frame, shows a pulsing marker on every collection and deck card whose missile the profile
 * can upgrade, and on the navigation image when any collection card can. Collection markers are
 * moved only when the arsenal UI switches between its collection-only and normal layouts. The
 * alpha swings between 0.6 and 1.0.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DuelDesChateaux
{
public sealed class DuelUpgradeNotices:MonoBehaviour
{
public DuelGameController game;
public Image[] deck;
public Image[] collection;
public Image navigation;
bool collectionOnly;
void LateUpdate(){Refresh();}
public void Refresh()
{
if(!game||game.SaveData==null)return;
DuelArsenalUI ui=game.GetComponent<DuelArsenalUI>();
if(ui.CollectionOnly!=collectionOnly)
{
collectionOnly=ui.CollectionOnly;
foreach(Image image in collection)PlaceCollection(image, collectionOnly);
}
bool anyCollection=false;
float alpha=.8f+.2f*Mathf.Sin(Time.unscaledTime*3f);
for(int index=0;index<collection.Length;index++)
{
bool available=game.Profile.CanUpgrade(index);
Set(collection[index], available, alpha);
anyCollection=anyCollection||available;
}
for(int slot=0;slot<deck.Length;slot++)
Set(deck[slot], game.Profile.CanUpgrade(game.Profile.deck[slot]), alpha);
Set(navigation, anyCollection, alpha);
}
public static void PlaceCollection(Image image, bool expanded)
{
if(expanded)
{
DuelResponsiveRect.Place(image.transform,211,33,37,52, new Vector2(249,124));
}
else
{
DuelResponsiveRect.Place(image.transform,62,45,36,53, new Vector2(98,145));
}
}
static void Set(Image image,bool available,float alpha)
{
image.enabled=available;
if(available)image.color=new Color(1,1,1,alpha);
}
}
}
