/*
 * Draws the season reward screens, the standings panel with its rank ladder and help, the starter
 * deck chooser, the match intro, the ranked search screen, and picks the practice rival. Each draw
 * method runs on every IMGUI pass and reads the account state, so selection, scroll offset and
 * drag state live in fields that persist between frames. PollSeason keeps the season data fresh
 * while either season view is open. OpenSeason resets the selection, and SeasonScreen then fills
 * it in on its next pass. DeckCopies caches per-card totals until the deck book instance or its
 * revision changes.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Valrerex {
public sealed partial class PracticeOpening:MonoBehaviour{
internal static Rival CurrentRival=>activeRival;
/// <summary>
/// Indexes by the Difficulty value, so only values 0 to 3 are valid; any other value throws
/// IndexOutOfRangeException.
/// </summary>
internal static int PracticeLevel=>new[]{0,3,5,6}[(int)Difficulty];
static Rival[] Options(){
// Loads and parses the resource once, then reuses the cached rivals array for every later call.
if(rivals==null)rivals=JsonUtility.FromJson<RivalBook>(Resources.Load<TextAsset>("Opponents28").text).items;
// Difficulty picks a level from 0, 2, 4 and 6, and only rivals with exactly that level are
// returned.
int tier=new[]{0,2,4,6}[(int)Difficulty];return rivals.Where(r=>r.level==tier).ToArray();
}
/// <summary>
/// A null ticket or an unmatched opponentId falls back to a random option, since Random.Range with
/// ints excludes its maximum. The field falls back to "classic" only when the ticket or its field
/// is null.
/// </summary>
internal static Rival ResolveOpponent(PracticeTicket ticket){var options=Options();string id=ticket?.opponentId;activeRival=options.FirstOrDefault(x=>x.id==id)??options[UnityEngine.Random.Range(0,options.Length)];RivalField=ticket?.field??"classic";return activeRival;}
/// <summary>
/// The fill width is clamped to the bar width, and the 2-pixel highlight strip is drawn only when
/// some fill is visible.
/// </summary>
void SeasonBar(Rect r,float f){Fill(r,new Color(.03f,.06f,.1f));float w=r.width*Mathf.Clamp01(f);if(w>0){Fill(Box(r.x,r.y,w,r.height),new Color(.19f,.58f,.82f));Fill(Box(r.x,r.y,w,2),Ice);}}
/// <summary>
/// Requests at most one sync per 60 seconds of real time and never while the account is busy;
/// setting nextSeasonSync to 0 forces a sync on the next pass.
/// </summary>
void PollSeason(){if(!account.Busy&&Time.realtimeSinceStartup>=nextSeasonSync){nextSeasonSync=Time.realtimeSinceStartup+60;account.SyncCommander(false,null);}}
/// <summary>
/// Clamps the pick to 1..50 and scrolls so the pick sits fourth of the seven visible cells. The
/// offset range 0..43 is 50 minus 7, so n=1 gives 0, n=30 gives 26, and n=50 gives 43 after
/// clamping from 46.
/// </summary>
void SelectReward(int n){seasonPick=Mathf.Clamp(n,1,50);rewardOffset=Mathf.Clamp(n-4,0,43);}
/// <summary>
/// A seasonPick of 0 makes SeasonScreen select the next unearned reward on its first pass.
/// </summary>
void OpenSeason(int n=0){seasonFromJournal=false;section=Section.Season;seasonPick=0;if(n>0)SelectReward(n);account.CommanderNote="";nextSeasonSync=0;}
/// <summary>
/// Draws nothing until the season has rewards.
/// </summary>
void HomeSeason(Rect r){PollSeason();var season=account.Commander?.season;if(season?.rewards==null||season.rewards.Length==0)return;float x=r.x+23;float y=r.y+12,w=r.width-46;Emblem("deckFrame",r);
Caption(Box(x,y,w-135,34),"Season Rewards",21,Honey,TextAnchor.MiddleLeft,true);Caption(Box(x+w-40,y,40,34),"›",27,Honey,TextAnchor.MiddleRight);
Caption(Box(x,y+38,w,27),season.name+"   ·   "+season.Remaining,16,Ivory,TextAnchor.MiddleLeft);
Caption(Box(x,y+38,w,27),season.earned+" / 50 earned",17,Ice,TextAnchor.MiddleRight);
// Each reward costs 400 XP, so the bar shows progress within the current step. For example, xp
// 1030 gives 230/400 = 0.575. The bar is full once all 50 rewards are earned.
SeasonBar(Box(x,y+70,w,9),season.earned==50?1:(season.xp%400)/400f);
// earned is also the zero-based index of the next reward, capped at 49 so a finished season shows
// the last one.
var next=season.rewards[Math.Min(49,season.earned)];next.Draw(Box(x,y+87,93,53));Caption(Box(x+106,y+86,w-106,27),season.earned==50?"Season complete":next.DisplayName,19,Ivory,TextAnchor.MiddleLeft);
// An available pack choice outranks the other states. Otherwise, xp 1030 shows 400 − 230 = 370 XP
// to unlock.
Caption(Box(x+106,y+111,w-106,25),season.Pending>0?"Pack choice available":!season.active?"Season ended":season.earned==50?"All rewards earned":(400-season.xp%400)+" XP to unlock",16,season.Pending>0?Mint:Ice,TextAnchor.MiddleLeft);
// Passes season.Pending as the reward number to select; 0 keeps the default selection.
if(MenuHit(Box(x,y,w,143)))OpenSeason(season.Pending);
}
/// <summary>
/// The inbox popup replaces the whole page while it is visible.
/// </summary>
void SeasonScreen(){PollSeason();Fill(Box(0,0,pageW,pageH),new Color(.01f,.02f,.04f,.64f));if(inboxVisible){MenuPopup();return;}
MenuHeader(left-8,pageW-left);MenuFooter(left-8,pageW-left);
if(section!=Section.Season)return;
// Returns to whichever page opened the season screen: My Account when seasonFromJournal is set,
// otherwise the main menu.
if(BackLink(Box(left,92,244,46),seasonFromJournal?"My Account":"Main Menu")||GridKeys.Down(KeyCode.Escape)){section=seasonFromJournal?Section.Journal:Section.Home;return;}
StoreHeading("Season Rewards");var season=account.Commander?.season;
// Indexing and the scroll math both assume exactly 50 rewards, so any other count shows only the
// message.
if(season?.rewards==null||season.rewards.Length!=50){Caption(Box(left,220,pageW-2*left,45),"Season rewards unavailable",23,Ivory,TextAnchor.MiddleCenter);return;}
// After OpenSeason, selects the next unearned reward; SelectReward clamps 51 to 50 for a finished
// season.
if(seasonPick==0)SelectReward(season.earned+1);
// Slides the panel with page height: 143 at a height of 720, and 46% of any extra height beyond
// that.
float x=left,w=pageW-2*x,y=143+(pageH-720)*.46f;Caption(Box(pageW-left-330,95,330,37),season.name+"   ·   "+season.Remaining,18,Honey,TextAnchor.MiddleRight);
// A reward is claimable only when earned, of kind "choice", and not yet taken.
var item=season.rewards[seasonPick-1];bool earned=seasonPick<=season.earned,claim=earned&&item.kind=="choice"&&!season.Taken(seasonPick);
Emblem("deckFrame",Box(x,y,w,250));float left2=x+38,width2=w*.47f-55;
if(item.kind=="title"){Caption(Box(x+w*.48f,y+72,w*.5f,46),account.Name,27,Ivory,TextAnchor.MiddleCenter,true);Caption(Box(x+w*.48f,y+115,w*.5f,34),item.DisplayName,21,Honey,TextAnchor.MiddleCenter);}
else item.Draw(Box(x+w*.48f,y+13,w*.5f,224));
Caption(Box(left2,y+19,width2,29),"REWARD "+seasonPick+"    /    "+item.Type.ToUpperInvariant(),16,Ice,TextAnchor.MiddleLeft);
Caption(Box(left2,y+47,width2,53),item.DisplayName,32,Honey,TextAnchor.MiddleLeft,true);
// The first matching kind wins, but any non-title reward that carries a title mentions that title
// instead of its kind text.
string detail=item.kind=="title"?"Equip this title beneath your name in My Account.":!string.IsNullOrEmpty(item.title)?"Includes the "+item.title+" title":item.kind=="field"?"Customize your half of the battlefield.":
item.kind=="pack"?"Added to My Packs when earned.":item.kind=="choice"?"Choose one pack from any of the three sets.":item.kind=="gold"?"Added to your balance when earned.":"Keep this "+item.Type.ToLowerInvariant()+" permanently.";
Caption(Box(left2,y+100,width2,26),detail,17,Ivory,TextAnchor.MiddleLeft);
// Reward n unlocks at n×400 XP, so pick 5 with 1030 XP shows 970 XP to unlock.
Caption(Box(left2,y+134,width2,29),earned?claim?"Ready to claim":"Earned":!season.active?"Season ended":(seasonPick*400-season.xp).ToString("N0")+" XP to unlock",19,earned?Mint:Ice,TextAnchor.MiddleLeft);
// Progress within the selected reward's own step: with 1030 XP, pick 3 shows 230, pick 2 clamps to
// 400, and pick 5 clamps to 0.
int pageXp=Mathf.Clamp(season.xp-(seasonPick-1)*400,0,400);Caption(Box(left2,y+134,width2,29),pageXp+" / 400 XP",17,Ice,TextAnchor.MiddleRight);SeasonBar(Box(left2,y+166,width2,10),pageXp/400f);
// Each button sends the season id, the reward number and the set id as JSON, and is disabled while
// a request is busy.
if(claim){string[] ids={"age","element","cosmic"},names={"Age of Conquest","Elemental Shift","Cosmic Convergence"};
for(int i=0;i<3;i++)if(GalleryButton(Box(left2+i*width2/3,y+189,width2/3-4,40),names[i],!account.Busy,true,16))
account.CommanderAction("{\"season\":\""+season.id+"\",\"seasonChoice\":"+seasonPick+",\"pack\":\""+ids[i]+"\"}",true);
}else if(earned&&item.kind=="field"){
// Opens My Account on the battlefield sheet with this reward's id preselected.
if(GoldAction(Box(left2,y+187,230,43),"Equip Battlefield",!account.Busy,18)){OpenJournal();sheet=Sheet.Fields;backChoice=item.id;backScope=0;choosingScope=false;}
}else if(earned&&(item.kind=="pack"||item.kind=="choice")){if(GalleryButton(Box(left2,y+190,200,37),"My Packs",!account.Busy,true,16))OpenStorePage(Section.Packs);}
else if(earned&&item.kind!="gold"){if(GalleryButton(Box(left2,y+190,210,37),"My Account",!account.Busy,true,16))OpenJournal();}
else Caption(Box(left2,y+189,width2,36),"Match XP also advances your Commander Level.",16,Ivory,TextAnchor.MiddleLeft);
// 20,000 XP is 50 rewards × 400, so the shown XP is capped there.
y+=257;Caption(Box(x,y,w,39),season.earned+" of 50 rewards earned",21,Honey,TextAnchor.MiddleLeft);Caption(Box(x,y,w,39),Math.Min(20000,season.xp).ToString("N0")+" / 20,000 XP this season",19,Ice,TextAnchor.MiddleRight);
// Seven cells fill the width, and the 10-pixel gap trimmed from each cell is why 10 is added
// before dividing.
float cell=(w+10)/7;Rect viewport=Box(x,y+43,w,132),track=Box(x,y+180,w,36);
// The thumb spans 7/50 of the track, and thumbX maps offset 0..43 onto the thumb's travel. The
// control id lets the drag keep ownership of mouse events.
Event e=Event.current;int drag=GUIUtility.GetControlID("SeasonScroll".GetHashCode(),FocusType.Passive,track);float thumb=w*7/50,travel=w-thumb,thumbX=x+travel*rewardOffset/43;
// Uses the dominant wheel axis divided by 3, so the offset can be fractional; it is clamped to
// 0..43.
if(e.type==EventType.ScrollWheel&&(viewport.Contains(e.mousePosition)||track.Contains(e.mousePosition))){rewardOffset=Mathf.Clamp(rewardOffset+(Mathf.Abs(e.delta.x)>Mathf.Abs(e.delta.y)?e.delta.x:e.delta.y)/3,0,43);e.Use();}
if(PageKey(false,seasonPick>1))SelectReward(seasonPick-1);
if(PageKey(true,seasonPick<50))SelectReward(seasonPick+1);
// Pressing on the thumb keeps the grab point. Pressing elsewhere centres the thumb under the
// pointer, because the same MouseDown is handled again just below.
if(e.type==EventType.MouseDown&&e.button==0&&track.Contains(e.mousePosition)){GUIUtility.hotControl=drag;float press=e.mousePosition.x-thumbX;grab=press>=0&&press<=thumb?press:thumb/2;}
// The pointer position minus the grab point, as a fraction of travel, sets the offset. For
// example, halfway along the travel gives an offset of 21.5.
if(GUIUtility.hotControl==drag){if(e.type==EventType.MouseDown||e.type==EventType.MouseDrag){rewardOffset=43*Mathf.Clamp01((e.mousePosition.x-x-grab)/travel);e.Use();}
else if(e.type==EventType.MouseUp){GUIUtility.hotControl=0;e.Use();}}
// Recomputed after input so the thumb drawn this pass matches the updated offset.
thumbX=x+travel*rewardOffset/43;
Fill(Box(x,track.y+12,w,12),Brass);Fill(Box(x+2,track.y+14,w-4,8),Ink);Fill(Box(thumbX,track.y+6,thumb,24),Honey);Fill(Box(thumbX+2,track.y+8,thumb-4,20),GUIUtility.hotControl==drag?Honey:Brass);
// Draws three grip marks 6 pixels apart around the thumb centre.
for(int i=-1;i<=1;i++)Fill(Box(thumbX+thumb/2+i*6,track.y+12,2,12),Ink);
// The group clips partial cards at the viewport edges, and cell positions inside it are relative
// to the viewport.
GUI.BeginGroup(viewport);
// A fractional offset shows part of an eighth card. With offset 10.5, indexes 10 through 17 are
// drawn and the first starts at −0.5 cells.
int first=Mathf.FloorToInt(rewardOffset);
for(int i=first;i<Math.Min(first+8,50);i++){
int number=i+1;var reward=season.rewards[i];Rect r=Box((i-rewardOffset)*cell,0,cell-10,132);
Fill(r,number==seasonPick?Honey:Brass);Fill(Box(r.x+2,r.y+2,r.width-4,r.height-4),Ink);
// Earned cells are prefixed "Claim" while an untaken choice remains, otherwise "Earned".
Caption(Box(r.x,r.y+5,r.width,23),(number<=season.earned?season.rewards[i].kind=="choice"&&!season.Taken(number)?"Claim   ":"Earned   ":"")+number,16,number<=season.earned?Mint:Honey,TextAnchor.MiddleCenter);
reward.Draw(Box(r.x+8,r.y+31,r.width-16,68));
Caption(Box(r.x+3,r.y+101,r.width-6,25),reward.kind=="title"?reward.DisplayName+" title":reward.DisplayName,16,number==seasonPick?Honey:Ivory,TextAnchor.MiddleCenter);
// Clicking selects the cell without moving the scroll offset.
if(MenuHit(r,!account.Busy))seasonPick=number;
}
GUI.EndGroup();
Caption(Box(x+w*.31f,y,w*.38f,39),account.CommanderNote,15,Honey,TextAnchor.MiddleCenter);
}
/// <summary>
/// y is the panel's bottom edge, and the panel grows upward by 444. The player's own row is added
/// only when they rank below the top five.
/// </summary>
void DrawStandings(float x,float y){var self=account.Standings?.self;bool row=self!=null&&self.position>5;float h=444;y-=h;Emblem("deckFrame",Box(x,y,416,h));
// The tab underline is hidden while help is shown, and either tab closes help.
if(!rankHelp)Line(x+(showLadder?210:24),y+55,182,Honey);if(GalleryButton(Box(x+24,y+18,182,36),"Standings",true,true))showLadder=rankHelp=false;
if(GalleryButton(Box(x+210,y+18,182,36),"Rank Ladder",true,true)){showLadder=true;rankHelp=false;}
Emblem("rule",Box(x+28,y+56,360,13));
if(rankHelp){Caption(Box(x+30,y+85,356,42),"How Ranked Works",22,Honey,TextAnchor.MiddleCenter,true);
string[] help={"Your first ranked result puts you","on the seasonal leaderboard.","","Wins earn Honor. Losses can cost Honor.","The amount varies by match.","","Inactive Diamond and Master players","can lose Honor. Hover over Rank Inactivity",
"for details. Lower ranks are unaffected.","Past seasons stay on your profile."};
for(int i=0;i<help.Length;i++)Caption(Box(x+26,y+145+i*26,364,26),help[i],17,Ivory,TextAnchor.MiddleCenter);
}else if(showLadder){for(int row2=0;row2<ladder.Length;row2++){string r=ladder[ladder.Length-1-row2];float top=y+75+row2*43;BadgeArt(Box(x+34,top,39,39),r);Caption(Box(x+88,top,180,39),r,19,r==account.Rank?Honey:Ivory,TextAnchor.MiddleLeft);int band=ladder.Length-1-row2;
// A null list means still loading or unavailable, while an empty list means standings are pending.
Caption(Box(x+215,top,163,39),band==0?"Below 0":(band-1)*100+"+ Honor",16,r==account.Rank?Honey:Ivory,TextAnchor.MiddleRight);}}else{var top=account.Standings?.top;if(top==null||top.Length==0)Caption(Box(x+26,y+130,364,46),top!=null?"Standings pending":account.Busy?"Loading standings…":"Standings unavailable",19,Ivory,TextAnchor.MiddleCenter);
// The extra row after the top rows is the player's own entry.
int topRows=Math.Min(5,top?.Length??0);for(int i=0;i<topRows+(row?1:0);i++){
// The player's own row is pushed 17 pixels lower to make room for a separating rule.
bool breakLine=i==topRows;var p=i==topRows?self:top[i];float ry=y+74+i*43;
if(breakLine){Emblem("rule",Box(x+28,ry+1,360,12));ry+=17;}
if(p.is_self)Emblem("rowFade",Box(x+16,ry,384,42),new Color(.66f,.41f,.12f,.46f));
Caption(Box(x+14,ry,53,40),"#"+p.position.ToString("N0"),18,Honey,TextAnchor.MiddleCenter);
CommanderDisplay.Draw(Box(x+67,ry+2,37,37),p.portrait);
Caption(Box(x+112,ry,170,22),p.username,17,p.is_self?Honey:Ivory,TextAnchor.MiddleLeft);
Caption(Box(x+112,ry+21,170,18),p.title??"",14,Honey,TextAnchor.MiddleLeft);
BadgeArt(Box(x+285,ry+4,32,32),p.tier);Caption(Box(x+320,ry,67,40),p.tier,14,Honey,TextAnchor.MiddleRight);
Rect entry=Box(x+19,ry,378,40);if(entry.Contains(MenuPointer))Line(x+112,ry+20,150,Honey);
// Opens the player's site page, with the username escaped so it is valid in a URL.
if(MenuHit(entry,true))Site("player/"+Uri.EscapeDataString(p.username));}}
Emblem("rule",Box(x+28,y+h-62,360,12));if(GalleryButton(Box(x+24,y+h-52,182,34),"Full Standings ↗"))Site("leaderboards");
// The same button toggles help on and off.
if(GalleryButton(Box(x+348,y+h-52,44,34),rankHelp?"‹":"ⓘ"))rankHelp=!rankHelp;
}
void DrawStarterSetup(float y){Caption(Box(left,y,480,54),"Choose Your Deck",34,Ivory,TextAnchor.MiddleLeft,true);
var starters=account.Decks?.Starters;
// Collection setup must finish before the starter choices appear.
if(account.SetupNeeded){if(GoldAction(Box(left,y+96,370,78),"Set Up Collection",!account.Busy))account.SetupCollection();}
else if(starters?.Length>0){starterIndex=Mathf.Clamp(starterIndex,0,starters.Length-1);var choice=starters[starterIndex];
Caption(Box(left,y+78,490,40),choice.Value.name,24,Honey,TextAnchor.MiddleLeft);Caption(Box(left,y+128,490,35),choice.Value.theme,18,Ivory,TextAnchor.MiddleLeft);
// The link and the page key share one condition, and both are blocked at the first starter or
// while busy.
if(MenuLink(Box(left,y+177,150,42),"‹  Previous",starterIndex>0&&!account.Busy)||PageKey(false,starterIndex>0&&!account.Busy))starterIndex--;
if(MenuLink(Box(left+210,y+177,150,42),"Next  ›",starterIndex+1<starters.Length&&!account.Busy)||PageKey(true,starterIndex+1<starters.Length&&!account.Busy))starterIndex++;
if(GoldAction(Box(left,y+240,370,78),"Select Starter",!account.Busy))account.PickStarter(choice.Key);}
Caption(Box(left,y+337,480,44),account.Status,16,Honey,TextAnchor.MiddleLeft);}
/// <summary>
/// The serif font is created once on first use and falls back to the reading font when creation
/// returns null.
/// </summary>
void DrawDuelOpening(RankedRoom duel,Phase stage,float w,float h,float elapsed){if(!menuSerif)menuSerif=Font.CreateDynamicFontFromOSFont(new[]{"Georgia","Times New Roman","Liberation Serif"},24)??reading;
float cx=w/2,cy=h/2,plate=Mathf.Min(257,w*.255f);
// Background art and the title both follow the match type: practice when duel is null, then
// friendly or ranked.
DrawModeArt(duel==null?4:duel.friendly?3:2,w,h);
Fill(Box(0,0,w,h),new Color(.012f,.024f,.055f,.57f));Emblem("conquestShade",Box(0,cy-140,w,h-cy+140));
Caption(Box(cx-300,cy-295,600,56),duel==null?"Practice":duel.friendly?"Friendly Duel":"Ranked Duel",36,Ivory,TextAnchor.MiddleCenter,true);
Emblem("rule",Box(cx-228,cy-235,456,17));
if(stage==Phase.Versus){Caption(Box(cx-80,cy-66,160,90),"VS",56,Honey,TextAnchor.MiddleCenter,true);
// The Versus stage dereferences duel, so it needs a match. seat XOR row gives row 0 the local seat
// and row 1 the other seat; for example, seat 1 maps rows to seats 1 and 0.
for(int row=0;row<2;row++){int textSeat=duel.seat^row;float x=cx+(row==0?-plate:plate);var cmd=CommanderDisplay.For(duel,row);CommanderDisplay.Draw(Box(x-100,cy-177,200,200),cmd.portrait);
Caption(Box(x-plate+22,cy+28,2*plate-44,48),duel.players[textSeat],32,Ivory,TextAnchor.MiddleCenter);
Caption(Box(x-plate+18,cy+78,2*plate-36,36),cmd.Detail??"",21,Honey,TextAnchor.MiddleCenter);
Emblem("rule",Box(x-161,cy+119,322,15));if(!string.IsNullOrEmpty(cmd.rank)){
BadgeArt(Box(x-34,cy+139,68,68),cmd.rank);Caption(Box(x-110,cy+208,220,32),cmd.rank,20,Honey,TextAnchor.MiddleCenter);}
}}
else{
string copy=stage==Phase.Coin?"Coin Toss":stage==Phase.Shuffle?"Shuffling Decks":"Entering the Arena";
Caption(Box(cx-300,cy-200,600,46),copy,28,Honey,TextAnchor.MiddleCenter);
// Every stage except Loading shows the studio image. Loading shows the logo with a progress bar
// clamped to 0..1.
if(stage!=Phase.Loading)MacInterface.DrawTexture(Box(cx-240,cy-136,480,266),studio.Image,ScaleMode.ScaleToFit,true);
else{MacInterface.DrawTexture(Box(cx-140,cy-90,280,100),logo,ScaleMode.ScaleToFit,true);Fill(Box(cx-160,cy+62,320,4),Brass*.42f);
Fill(Box(cx-160,cy+62,320*Mathf.Clamp01(loadingProgress),4),Honey);}
// local holds the opponent's name, taken from the practice opponent or the other seat, and foe
// holds the player's own name.
string local=duel==null?PracticeOpponent:duel.players[1-duel.seat],foe=duel==null?AccountSession.LocalDisplayName:duel.players[duel.seat];
// Once the coin has landed, first being 0 means the player starts. Otherwise the names are shown
// as a matchup.
string line=stage==Phase.Coin&&landed?first==0?"You go first":local+" goes first":foe+"   vs   "+local;
Caption(Box(cx-350,cy+155,700,42),line,24,Ivory,TextAnchor.MiddleCenter);
// Practice has no match data, so both commanders are drawn small beneath the names.
if(duel==null)for(int row=0;row<2;row++){var cmd=CommanderDisplay.For(null,row);float x=cx+(row==0?-332:12);CommanderDisplay.Draw(Box(x,cy+203,42,42),cmd.portrait);
Caption(Box(x+48,cy+203,272,42),cmd.Detail??"",19,Honey,TextAnchor.MiddleCenter);}
}
SearchLight(cx,cy+267,elapsed);
}
/// <summary>
/// The glow swings ±123 pixels about x at 2.3 radians per second. Twelve faint strips that widen
/// outward build the soft falloff.
/// </summary>
void SearchLight(float x,float y,float t){Emblem("rule",Box(x-164,y-8,328,16));float at=x+123*Mathf.Sin(t*2.3f);
for(int i=1;i<=12;i++)Fill(Box(at-i*1.5f,y-i*.22f,3*i,1+i*.44f),new Color(1,.74f,.28f,.09f));}
void DrawRankedQueue(){
float cx=left+200,y=pageH*.5f-191;BadgeArt(Box(cx-64,y,128,133),account.Rank);
// A failed search shows "Search Ended" ahead of any found match.
Caption(Box(cx-209,y+151,418,51),queueFailed?"Search Ended":matchedCode!=null?"Match Found":"Ranked Duel",34,Ivory,TextAnchor.MiddleCenter,true);
SearchLight(cx,y+215,Time.unscaledTime);Caption(Box(cx-213,y+235,426,34),queuedDeck,21,Honey,TextAnchor.MiddleCenter);
// A failure message may run long, so it wraps in a serif label, and the back link returns to deck
// choice.
if(queueFailed){var style=Letter(17,menuSerif,TextAnchor.MiddleCenter);style.wordWrap=true;style.normal.textColor=Ivory;
GUI.Label(Box(cx-190,y+276,380,67),queueMessage,style);if(BackLink(Box(cx-146,y+359,292,46),"Back To Decks")){ChooseRankedDeck();return;}}
else{Caption(Box(cx-210,y+278,420,31),cancelPending?"Canceling search…":queueMessage,19,Ivory,TextAnchor.MiddleCenter);
// Shows elapsed search time as mm:ss, so 125 seconds reads 02:05. The timer hides once a match is
// found.
if(matchedCode==null){int seconds=Mathf.Max(0,Mathf.FloorToInt(Time.realtimeSinceStartup-searchStarted));Caption(Box(cx-150,y+317,300,39),(seconds/60).ToString("D2")+":"+(seconds%60).ToString("D2"),26,Honey,TextAnchor.MiddleCenter);
// The button stays disabled while a cancel is already pending.
if(ClaimButton(Box(cx-111,y+380,222,46),"Cancel Search",!cancelPending))CancelRankedSearch();}}
}
(int,int) DeckCopies(string id){SavedDecks book=account.Decks;if(book==null)return (0,0);
// Rebuilds the totals only when the deck book instance or its revision changes.
if(!ReferenceEquals(book,countedBook)||book.Revision!=countedRevision){deckCopies.Clear();
// Groups editions under the part of the variant id before the first "__", or the whole id when
// there is none.
foreach(var face in book.Editions){string visual=face.Card.variantId,display=visual.IndexOf("__",StringComparison.Ordinal)<0?visual:visual.Substring(0,visual.IndexOf("__",StringComparison.Ordinal));
// Counts copies of this exact variant across every saved deck; a missing library counts as 0.
int built=book.Library?.decks?.Sum(row=>row.cards!=null&&row.cards.TryGetValue(visual,out var copies)?copies:0)??0;
// Each group holds its total owned and its free copies. Free is owned minus reserved minus built,
// floored at 0 per edition, so owning 3 with 2 built leaves 1 free.
deckCopies.TryGetValue(display,out var pair);deckCopies[display]=(pair.Item1+face.Owned,pair.Item2+Math.Max(0,face.Owned-face.Reserved-built));}
countedBook=book;countedRevision=book.Revision;}
// Normalizes the requested id the same way so that any variant resolves to its group, and an
// unknown group returns (0, 0).
string deckId=id.IndexOf("__",StringComparison.Ordinal)<0?id:id.Substring(0,id.IndexOf("__",StringComparison.Ordinal));
return deckCopies.TryGetValue(deckId,out var totals)?totals:(0,0);}
/// <summary>
/// Unlike DeckCopies, this looks up the exact id with no grouping.
/// </summary>
int OwnedForDeck(string id)=>Face(id)?.Owned??0;
/// <summary>
/// Prefers the base card's face and falls back to the full id.
/// </summary>
void DeckLandscape(Rect r,string id){if(string.IsNullOrEmpty(id))return;var anyFace=Face(id.Split(new[]{"__"},StringSplitOptions.None)[0])??Face(id);var logo=anyFace==null?null:DeckFace(anyFace.Card);
// Crops a band that matches the rectangle's aspect, with its top edge at UV height 0.788 and its
// width centred. For example, a 400×200 rectangle over a square texture gives ratio 2 and zoom
// 0.34, which samples u 0.16–0.84 and v 0.448–0.788.
if(!logo)return;float ratio=r.width/r.height*logo.height/logo.width,zoom=Mathf.Min(.34f,.74f/ratio);MacInterface.DrawTextureWithTexCoords(r,logo,Box(.5f-zoom*ratio/2,.788f-zoom,zoom*ratio,zoom));
}
}}
