/*
 * Supplies every player-visible interface string, returning English or Chinese at the moment a
 * member is read. Most members pass both wordings to T, which picks one by reading Loc.IsChinese
 * through Zh. Because every member is expression-bodied, nothing is cached: after the language
 * changes, the next read returns the new language, while text already placed in a control keeps
 * its old wording until the caller assigns it again. Members whose wording depends on an argument
 * test Zh or a GameLanguage directly, and the id-keyed lookups return an empty string for any id
 * they do not know.
 */
namespace Lorrotia.Game.UI.Localization;

using Lorrotia.Core.Localization;
using Lorrotia.Core.Story;

/// <summary>
/// Every player-visible string in the interface, in both languages.
/// </summary>
public static class UiStrings
{
    /// <summary>Whether the interface is currently shown in Chinese.</summary>
    private static bool Zh => Loc.IsChinese;

    /// <summary>
    /// Both arguments are evaluated before the choice, so interpolated pairs build both strings and
    /// discard one; the members that test Zh directly build only the string they return.
    /// </summary>
    private static string T(string en, string zh) => Zh ? zh : en;

    // --- Navigation buttons -------------------------------------------------
    public static string ScreenTitle(string id) => id switch
    {
        "story" => T("The Story", "故事"),
        "inventory" => T("What I Carry", "随身之物"),
        "people" => T("People I Know", "相识之人"),
        "places" => T("Where I Have Been", "足迹所至"),
        "notes" => T("My Notes", "我的笔记"),
        "create" => T("What I Can Make", "手作工坊"),
        "world" => T("The Story So Far", "前情卷宗"),
        "settings" => T("Settings", "设置"),
        _ => ""
    };

    /// <summary>
    /// The quiet line under each screen's heading: the character's own voice, not a category
    /// label. Empty for the story, which earns its title by being a page of prose.
    /// </summary>
    public static string ScreenCaption(string id) => id switch
    {
        "story" => "",
        "inventory" => T("Everything I have on me, and what it's worth to me.", "带在身边的一切，与它们对我的分量。"),
        "people" => T("Faces, names, and what they seem to want.", "面孔、名字，以及他们各自图谋着什么。"),
        "places" => T("The places I know, and the ways between them.", "我去过与听闻的地方，以及通往那里的路。"),
        "notes" => T("What I've learned, what I mean to do, how to make things.", "我记下的线索、要做的事，与学会的手艺。"),
        "create" => T("Things I know how to make, if I have what they need.", "只要手头材料齐全，我懂得如何动手做成这些东西。"),
        "world" => T("Every chapter of this tale, as a book.", "把这段经历的每一章，装订成一本书。"),
        "settings" => T("How the tale is told, and how it looks.", "故事用何种方式讲述，又以何种模样呈现在眼前。"),
        _ => "",
    };

    /// <summary>
    /// "Not now" is generic dismiss text; the button or dialog that uses it is chosen by the
    /// caller.
    /// </summary>
    public static string NotNow => T("Not now", "暂不");
    public static string DefaultPrompt => T("What do you do?", "你要做什么？");
    /// <summary>
    /// Describes Enter and Shift+Enter for the send button; the key handling itself does not live
    /// in this class.
    /// </summary>
    public static string SendTooltip => T("Send (Enter) · new line (Shift+Enter)", "发送（Enter）· 换行（Shift+Enter）");
    public static string BusyTooltip => T("The storyteller is writing…", "叙事者正在落笔……");

    // --- Narrator whispers --------------------------------------------------
    public static string WhisperNoted(string title) => T($"Noted: {title}", $"已记下：{title}");
    /// <summary>
    /// Tests Zh directly because the Chinese form drops the word "Chapter" and uses a full-width
    /// colon. Numeral "IV" with title "Ashes" gives "Chapter IV: Ashes" in English and "IV：Ashes"
    /// in Chinese, with the numeral passed through as given.
    /// </summary>
    public static string WhisperChapter(string numeral, string title) => Zh ? $"{numeral}：{title}" : $"Chapter {numeral}: {title}";
    /// <summary>
    /// Chooses by the target argument, not by the current interface language, so the notice reads
    /// in the language being switched to. Any value other than SimplifiedChinese gets the English
    /// line.
    /// </summary>
    public static string WhisperTranslating(GameLanguage target) => target == GameLanguage.SimplifiedChinese
        ? "正在将故事与笔记译为简体中文……"
        : "Translating story & notes into English…";
    /// <summary>
    /// Same rule as the translating notice: the target language picks the wording, and anything but
    /// SimplifiedChinese is English.
    /// </summary>
    public static string WhisperTranslated(GameLanguage target) => target == GameLanguage.SimplifiedChinese
        ? "故事与笔记已译为简体中文。"
        : "Story & notes translated into English.";
    public static string WhisperWorldUpdated => T("The world has grown with new places and rumors.", "这片天地添了新的去处与风闻。");
    /// <summary>
    /// The version text is inserted verbatim in both languages; no prefix or formatting is added
    /// here.
    /// </summary>
    public static string WhisperUpdateReady(string version) =>
        T($"Update {version} is ready — restart in Settings whenever you wish.", $"新版本 {version} 已就绪——随时可在设置中重启更新。");

    // --- The story so far (wiki) --------------------------------------------
    public static string TheStorySoFar => T("The story so far", "前情提要");
    public static string TheLand => T("The land", "风土志");
    public static string Chapters => T("Chapters", "目录");
    public static string NoChaptersYet => T("The first chapter isn't written yet. It will be, once the story has a few pages behind it.", "第一章尚未落笔。等故事再铺陈几页，便会自动汇集成章。");
    /// <summary>
    /// Chinese joins numeral and title with an ideographic space (U+3000). English uses a period
    /// and two spaces, so "IV" and "Ashes" give "IV.  Ashes".
    /// </summary>
    public static string ChapterTocEntry(string numeral, string title) => Zh ? $"{numeral}\u3000{title}" : $"{numeral}.  {title}";

    // --- My pack (inventory) ------------------------------------------------
    /// <summary>"2 coins · 5 things on me."</summary>
    public static string InventoryCaption(int coins, int items)
        => Zh ? $"{coins} 枚钱币 · 随身 {items} 件物品。" : $"{Count(coins, "coin")} · {Count(items, "thing")} on me.";
    /// <summary>
    /// The coin heading is separate from InventoryCaption, which builds its own coin count.
    /// </summary>
    public static string CoinsLabel => T("Coins", "钱币");
    public static string EmptyPockets => T("My pockets are empty.", "口袋里空空如也。");
    public static string Equip => T("Equip", "装备");
    public static string Unequip => T("Unequip", "卸下");
    public static string Use => T("Use", "使用");
    public static string Examine => T("Examine", "查看");
    /// <summary>
    /// Lower-case tag shown beside an item, unlike the capitalised Equip and Unequip button labels.
    /// </summary>
    public static string EquippedTag => T("equipped", "已装备");
    // --- Item actions -------------------------------------------------------
    public static string SubmitItemAction(bool consumable, string itemName) => Zh
        ? (consumable ? $"我使用{itemName}。" : $"我仔细查看{itemName}。")
        : $"I {(consumable ? "use" : "examine")} my {itemName}.";
    /// <summary>
    /// English pluralisation appends "s" unless n is exactly 1, so 0 gives "0 coins", 1 gives "1
    /// coin" and 2 gives "2 coins". Only regular plurals work. Only the English branch of
    /// InventoryCaption uses it; the Chinese branch prints the bare numbers.
    /// </summary>
    private static string Count(int n, string word) => $"{n} {word}{(n == 1 ? "" : "s")}";

    // --- People I know ------------------------------------------------------
    public static string NobodyRemembered => T("I haven't met anyone worth remembering yet.", "眼下尚未遇见值得记在心上的人。");
    public static string SectionHereWithMe => T("Here with me", "在场");
    public static string SectionAcquainted => T("Acquainted", "相识");
    /// <summary>
    /// Section heading for people the player has only heard of. TagHeardOf is the lower-case tag
    /// with the same meaning, and both give the same Chinese text.
    /// </summary>
    public static string SectionHeardOf => T("Heard of", "耳闻");
    public static string TagHeardOf => T("heard of", "耳闻");
    /// <summary>
    /// The Chinese form puts the place name straight after the label with no space; the place text
    /// is inserted as given.
    /// </summary>
    public static string LastSeenAt(string place) => T($"last seen at {place}", $"上次见于{place}");
    public static string WhereaboutsUnknown => T("whereabouts unknown", "去向不明");
    /// <summary>
    /// The promise text is inserted verbatim after the label in either language.
    /// </summary>
    public static string PromiseLine(string promise) => T($"Promise: {promise}", $"约定：{promise}");

    // --- Where I have been --------------------------------------------------
    public static string NowhereRemembered => T("Nowhere remembered yet.", "尚未记下任何地方。");
    /// <summary>
    /// NowhereCharted and NowhereRemembered are two separate empty-state lines, and callers pick
    /// whichever fits their view.
    /// </summary>
    public static string NowhereCharted => T("Nowhere charted yet.", "尚未绘出任何地方。");
    /// <summary>
    /// Hide and Show are a toggle pair; the caller swaps between them on its own state.
    /// </summary>
    public static string HideSketch => T("Hide sketch", "收起草图");
    public static string ShowSketch => T("Show sketch", "展开草图");
    public static string SectionWhereIAm => T("Where I am now", "身在何处");
    public static string SectionWalked => T("Places I've walked", "去过的地方");
    public static string SectionPlacesHeardOf => T("Places I've heard of", "听说过的地方");
    public static string UnvisitedDescription => T("Heard of — not yet visited.", "只听人提起过——尚未亲临。");
    /// <summary>
    /// joined must already be a joined list; this only adds the label. FeaturesLine works the same
    /// way.
    /// </summary>
    public static string WaysOn(string joined) => T($"Ways on: {joined}", $"通往：{joined}");
    public static string FeaturesLine(string joined) => T($"Features: {joined}", $"景物：{joined}");
    public static string TagHere => T("here", "此处");

    /// <summary>Card button label: "Go to the harbour".</summary>
    public static string GoToLabel(string exitName) => T($"Go to {exitName}", $"前往{exitName}");

    /// <summary>Text for the story turn a travel card sends.</summary>
    public static string SubmitTravelTo(string exitName) => T($"I head toward {exitName}.", $"我动身前往{exitName}。");

    /// <summary>
    /// The uncharted pair matches GoToLabel and SubmitTravelTo: one is the button label, the other
    /// is the turn text sent to the story when it is pressed.
    /// </summary>
    public static string ExploreUnchartedLabel => T("Explore uncharted path", "探索未知路径");
    public static string SubmitUnchartedTravel => T("I follow the uncharted way onward.", "我顺着未知的小路继续往前探去。");

    // --- My notes (journal) -------------------------------------------------
    public static string SearchNotesPlaceholder => T("Search my notes…", "搜索我的笔记……");
    public static string WriteNoteBtn => T("+ Write a note", "+ 记一笔");
    public static string WriteNoteHeading => T("Write a note", "写一条笔记");
    public static string EditNoteHeading => T("Edit note", "编辑笔记");
    public static string NoteTitlePlaceholder => T("Title", "标题");
    /// <summary>
    /// Placeholder text only; it does not split or check what the player types.
    /// </summary>
    public static string IngredientsPlaceholder => T("Ingredients (comma-separated)", "所需材料（用逗号或顿号隔开）");
    public static string NoteBodyPlaceholder => T("Write what you want to remember…", "写下你想记住的事……");
    public static string TabAll => T("All", "全部");
    /// <summary>
    /// TabHub and CatHub give identical text in both languages, but they are kept as separate
    /// members for tabs and categories.
    /// </summary>
    public static string TabHub => T("Hub", "要务");
    public static string TabRecipes => T("Recipes", "配方");
    public static string TabKnowledge => T("Knowledge", "见闻");
    public static string TabArchives => T("Archives", "归档");
    public static string CatHub => T("Hub", "要务");
    public static string CatRecipe => T("Recipe", "配方");
    public static string CatKnowledge => T("Knowledge", "见闻");
    public static string SaveNote => T("Save note", "保存笔记");
    public static string Cancel => T("Cancel", "取消");
    /// <summary>
    /// The two Err messages are shown for a note with no title and a note with no body; the empty
    /// check happens in the caller.
    /// </summary>
    public static string ErrMissingTitle => T("Please give the note a title.", "请先填写笔记标题。");
    public static string ErrMissingBody => T("Please write something in the note.", "请先写下笔记正文。");
    /// <summary>
    /// Search empty states differ by tab: notes, recipes and archives each have their own line, and
    /// the Empty* lines without search cover tabs that have no notes at all.
    /// </summary>
    public static string EmptySearch => T("No notes match that search.", "没有符合该关键词的笔记。");
    public static string EmptyRecipesSearch => T("No recipes match that search.", "没有符合该关键词的配方。");
    public static string EmptyArchivesSearch => T("No archived notes match that search.", "没有符合该关键词的归档笔记。");
    public static string EmptyAllNotes => T("Nothing written yet. I'll keep notes as I go.", "尚未记下任何内容。一路走下去，我会把要紧事随时记在这里。");
    public static string EmptyRecipes => T("I don't know how to make anything yet.", "眼下还不知道怎么制作任何东西。");
    public static string EmptyKnowledge => T("Nothing learned yet.", "暂时还没有记下的见闻。");
    public static string EmptyArchives => T("Nothing put away yet.", "还没有归档收起的笔记。");
    public static string EmptyHub => T("Nothing pressing. For now.", "眼前暂时没有紧要待办。");
    public static string SectionWhatIMeanToDo => T("What I mean to do", "计划之事");
    public static string SectionOnMyMind => T("On my mind", "心头所系");
    /// <summary>
    /// Lower-case tag on a pinned note, separate from the Pin and Unpin button labels.
    /// </summary>
    public static string TagPinned => T("pinned", "已置顶");
    public static string MyNoteMeta => T("my note", "我的笔记");
    public static string NeedsIngredients(string joined) => T($"Needs: {joined}", $"所需材料：{joined}");
    public static string TagsLine(string joined) => T($"Tags: {joined}", $"标签：{joined}");
    /// <summary>
    /// Pin/Unpin and Archive/Restore are toggle pairs; the caller shows whichever matches the
    /// note's current state.
    /// </summary>
    public static string Pin => T("Pin", "置顶");
    public static string Unpin => T("Unpin", "取消置顶");
    public static string Edit => T("Edit", "编辑");
    public static string Restore => T("Restore", "恢复");
    public static string Archive => T("Archive", "归档");

    /// <summary>Category label (tag shown after each note's title).</summary>
    public static string NoteCategoryTag(NoteCategory c) => c switch
    {
        NoteCategory.Hub => T("hub", "要务"),
        NoteCategory.Recipe => T("recipe", "配方"),
        NoteCategory.Knowledge => T("knowledge", "见闻"),
        _ => T("archived", "已归档")
    };

    // --- What I can make (crafting) -----------------------------------------
    public static string CraftIdeaPlaceholder => T("Describe what you want to make or combine…", "写下你想动手制作或混搭尝试的东西……");
    /// <summary>
    /// Button that submits the free-text idea typed into the CraftIdeaPlaceholder field.
    /// </summary>
    public static string TryItBtn => T("Try it", "试一试");
    public static string CreateEmptyCaption => T("Things I know how to make, if I have what they need. I'm carrying nothing to work with.", "只要材料齐全我便会做的东西。眼下身上没有任何可用之物。");
    /// <summary>
    /// joined is shown as given. The Chinese wording covers only the materials clause, while the
    /// English also restates the caption.
    /// </summary>
    public static string CreateCaptionWithItems(string joined) => T($"Things I know how to make. To work with: {joined}.", $"眼下可借手的材料：{joined}。");
    public static string CreateEmpty => T("I don't know how to make anything yet. When I learn how, I'll write it in my notes.", "我目前还不懂得任何配方。等以后学会了，我会记在笔记里。");
    /// <summary>
    /// Have and Missing label the two halves of a recipe's ingredient list, and each takes a list
    /// that has already been joined.
    /// </summary>
    public static string HaveIngredients(string joined) => T($"Have: {joined}", $"已有：{joined}");
    public static string MissingIngredients(string joined) => T($"Missing: {joined}", $"缺少：{joined}");
    public static string TryToMakeIt => T("Try to make it", "试着制作");
    public static string TryToMakeItTooltip => T("Goes back to the story and tries it", "回到故事页面并尝试制作");
    /// <summary>
    /// The player's text is inserted verbatim into the turn sent back to the story;
    /// SubmitCraftRecipe does the same with a recipe's name.
    /// </summary>
    public static string SubmitCraftIdea(string text) => Zh ? $"我试着用身上的材料做出{text}。" : $"I try to make {text} using what I have.";
    public static string SubmitCraftRecipe(string what) => Zh ? $"我照着笔记里的法子试着制作{what}。" : $"I try to make {what}, the way my notes say.";

    // --- Settings screen ----------------------------------------------------
    public static string HeadingLanguage => T("Language", "语言");
    public static string LanguageLabel => T("Story & UI language", "故事与界面语言");
    /// <summary>
    /// Help text under the language selector, describing what the switch covers.
    /// </summary>
    public static string LanguageHelp => T("Everything displayed, notes, prompts, and AI outputs switch to this language.", "所有界面文本、随身笔记、存档内容、提示词及 AI 输出均切换为该语言。");

    public static string HeadingWhoTells => T("Who tells the story", "叙事设置");
    public static string StorytellerLabel => T("Storyteller", "主叙事者");
    public static string StorytellerHelp => T("Writes every turn. Claude Code, Codex and OpenCode run on this computer, with your own login.", "负责写出每一回合正文。Claude Code、Codex 与 OpenCode 均直接通过你本机的登录会话运行。");
    public static string HelperLabel => T("Background helper", "后台助手");
    public static string HelperHelp => T("Writes chapters and notes, and moves the world on while you play. A quick, cheap model is plenty.", "负责撰写章节、随身笔记与推动幕后世界运转，选用轻量快速的模型即可。");
    public static string NotInstalledTooltip(string label) => T($"{label} is not installed on this computer", $"本机尚未安装 {label}");
    /// <summary>
    /// Only the "offline" id gets a localised label; any other id returns defaultLabel unchanged,
    /// so provider names appear exactly as the caller supplies them.
    /// </summary>
    public static string ProviderLabel(string id, string defaultLabel) => id switch
    {
        "offline" => T("Offline (no AI)", "离线模式（无 AI）"),
        _ => defaultLabel
    };
    public static string BackgroundWorkLabel => T("Background work", "后台自动推演");
    public static string BackgroundWorkHelp => T("Keep notes, chapters, relationships and the world updated between turns.", "在回合间隙自动整理笔记、编写章节、记录人际关系并让世界继续运转。");
    /// <summary>
    /// Generic toggle labels shared by on/off settings such as background work.
    /// </summary>
    public static string On => T("On", "开启");
    public static string Off => T("Off", "关闭");

    public static string HeadingReading => T("Reading", "阅读设置");
    /// <summary>
    /// The four size labels run from smallest to largest; the sizes they map to are defined
    /// elsewhere.
    /// </summary>
    public static string TextSizeLabel => T("Text size", "字号大小");
    public static string SizeSmaller => T("Smaller", "偏小");
    public static string SizeNormal => T("Normal", "标准");
    public static string SizeLarger => T("Larger", "偏大");
    public static string SizeLargest => T("Largest", "特大");
    public static string MarginNotesLabel => T("Dice and changes", "检定与变更提示");
    public static string MarginNotesHelp => T("Quiet notes under the story: rolls, things gained and lost.", "在正文下方以浅色小字显示掷骰结果、物品增减等变动记录。");
    /// <summary>
    /// Label for the reduce-motion setting; the components that check it decide what stops
    /// animating.
    /// </summary>
    public static string ReduceMotionLabel => T("Reduce motion", "减弱动效");
    public static string ReduceMotionHelp => T("No fades or gliding.", "关闭淡入淡出与平滑滚动动画。");

    public static string HeadingNewStory => T("Begin a new story", "开启新故事");
    public static string BeginAgain => T("Begin again", "重新开始");
    public static string BeginHere => T("Begin here", "在此开篇");
    public static string ThisStoryTag => T("this story", "当前故事");
    /// <summary>
    /// current picks the wording: true means restarting the story already in that setting, false
    /// means a new story in another one. Chinese wraps the name in book-title marks 《》.
    /// </summary>
    public static string ConfirmRestartTitle(string name, bool current) => Zh
        ? (current ? $"要重新开始《{name}》吗？" : $"要在《{name}》开启一段新故事吗？")
        : (current ? $"Begin {name} again?" : $"Begin a new story in {name}?");
    /// <summary>
    /// Shared body text for confirming a restart in a listed setting; the custom-opening flow uses
    /// ConfirmCustomBody instead.
    /// </summary>
    public static string ConfirmRestartBody => T(
        "Your current story is set aside (kept as a backup file), and a new one starts from the first page.",
        "你当前的故事会被妥善备份收起（保留为备份文件），随后从第一页重新开启新篇。");
    public static string BeginConfirmBtn => T("Begin", "开始");
    /// <summary>
    /// Long sample opening shown as the placeholder of the custom-opening field; it is example
    /// text, not a default story.
    /// </summary>
    public static string CustomOpeningPlaceholder => T(
        "You are Ser, a sleepless princess of Larion in a torn riding cloak, ribs bruised, a small hunting dagger at your belt and the royal signet hidden in your pouch. As steel clashes in the hall, a turncoat guard captain kicks open your door and demands the signet ring...",
        "你是瑟尔，拉里昂王国的公主，一夜未眠、肋下带伤，身披撕裂的骑装斗篷，腰间别着猎装短匕，钱袋里藏着王室印戒。门外兵刃交击声骤起，叛变的卫队长一脚踹开房门，逼你立刻交出印戒……");
    public static string CustomOpeningTitle => T("Your own opening", "自定义开篇");
    /// <summary>
    /// Describes the custom opening to the player; the step it mentions runs elsewhere.
    /// </summary>
    public static string CustomOpeningDesc => T("Write any far-off setup and opening hook; Step 0 generates the world around it.", "写下任意背景铺垫与开篇钩子；系统会在后台第 0 步围绕它织出整座世界。");
    public static string BeginCustomBtn => T("Begin custom story", "开启自定义故事");
    public static string ConfirmCustomTitle => T("Begin your custom story?", "开启你的自定义故事？");
    public static string ConfirmCustomBody => T("Your current story is set aside (kept as a backup file), and the world weaves itself around your opening.", "你当前的故事会被妥善备份收起（保留为备份文件），世界将围绕你的开篇自动编织成型。");
    /// <summary>
    /// A null, empty or whitespace releaseLabel leaves out the build suffix. Path P with label R
    /// gives "Saved after every turn to P · Build R"; with no label the text ends at P.
    /// </summary>
    public static string SavedAfterEveryTurn(string path, string? releaseLabel = null) =>
        T($"Saved after every turn to {path}" + (string.IsNullOrWhiteSpace(releaseLabel) ? "" : $" · Build {releaseLabel}"),
          $"每回合自动保存至 {path}" + (string.IsNullOrWhiteSpace(releaseLabel) ? "" : $" · 版本 {releaseLabel}"));

    public static string HeadingUpdates => T("Updates", "版本更新");
    public static string CheckForUpdatesBtn => T("Check for updates", "检查更新");
    /// <summary>
    /// The version text is inserted verbatim into the restart button.
    /// </summary>
    public static string RestartToUpdateBtn(string version) => T($"Restart & update to {version}", $"重启并更新至 {version}");
    /// <summary>
    /// stage must match one of five exact words; any other value gets the default line about
    /// automatic updates. If nextVersion is null during "downloading" or "ready", the interpolation
    /// leaves a blank where the version would be.
    /// </summary>
    public static string UpdateStatusText(string currentVersion, string stage, string? nextVersion) => stage switch
    {
        "checking" => T($"Version {currentVersion} · Checking for updates…", $"当前版本 {currentVersion} · 正在检查更新……"),
        "up_to_date" => T($"Version {currentVersion} · Up to date.", $"当前版本 {currentVersion} · 已是最新版本。"),
        "downloading" => T($"Downloading update {nextVersion} in the background…", $"正在后台下载新版本 {nextVersion}……"),
        "ready" => T($"Update {nextVersion} is downloaded and verified. Your story continues right where you are.",
                     $"新版本 {nextVersion} 已下载并通过校验。重启后故事将原处续接。"),
        "failed" => T($"Version {currentVersion} · Could not reach update server.", $"当前版本 {currentVersion} · 暂时无法连接更新服务。"),
        _ => T($"Version {currentVersion} · Updates apply automatically without touching your story.", $"当前版本 {currentVersion} · 更新不会影响你正在进行的故事。")
    };
    /// <summary>
    /// Same English text as BackgroundWorkLabel but different Chinese wording (a work-log heading),
    /// so the two cannot be merged without changing the Chinese screen.
    /// </summary>
    public static string HeadingBackgroundWork => T("Background work", "后台工作日志");

    /// <summary>
    /// Builds one status paragraph from four parts: who narrates, who works in the background, an
    /// optional timing clause and an optional error line.
    /// </summary>
    public static string SettingsStatusNow(string brain, string? helper, double? totalS, double? intentS, double? narrateS, string? error = null)
    {
        // A null helper means none is set and is replaced with localised text saying so.
        string via = helper ?? T("no background helper", "未启用后台助手");
        // The timing clause appears only when totalS has a value. It starts with a space so it
        // follows the first sentence directly. intentS and narrateS are formatted with "0.0" using
        // the current culture's decimal separator, and a null one becomes empty. Values 3.26, 1.04
        // and 2.2 give " Last turn took 3.3 s (1.0 s reading the action, 2.2 s writing the
        // scene)."
        string last = totalS is { } t ? Zh
            ? $" 上回合耗时 {t:0.0} 秒（研判行动 {intentS:0.0} 秒，撰写正文 {narrateS:0.0} 秒）。"
            : $" Last turn took {t:0.0} s ({intentS:0.0} s reading the action, {narrateS:0.0} s writing the scene)." : "";
        // A null or whitespace error adds nothing; otherwise the error text goes on its own line
        // after a localised label.
        string err = string.IsNullOrWhiteSpace(error) ? "" : Zh ? "\n最近一次错误：" + error : "\nLast turn error: " + error;
        // Joins the parts in a fixed order with no extra spacing, because each optional part
        // carries its own leading space or newline.
        return Zh ? $"当前：{brain} 担任主叙事 · {via} 处理后台任务。{last}{err}" : $"Now: {brain} tells the story · {via} works in the background.{last}{err}";
    }

    /// <summary>
    /// A null current job shows as "queued" rather than a blank name.
    /// </summary>
    public static string WorkingStatus(string? current) => Zh ? $"正在执行：{current ?? "排队中"}……" : $"Working: {current ?? "queued"}…";
    /// <summary>
    /// Empty state for the background work log, shown in place of the job list.
    /// </summary>
    public static string BackgroundIdleEmpty => T("Nothing yet. Chapters, notes and the world's own moves will show up here.", "暂无记录。章节编纂、随身笔记与幕后世界的推移都会显示在这里。");

    /// <summary>A job's status word as shown after its kind in the log.</summary>
    public static string JobStatusTag(string status) => status switch
    {
        "done" => T("done", "完成"),
        "failed" => T("failed", "失败"),
        _ => status
    };
}
