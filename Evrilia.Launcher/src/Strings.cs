/*
 * Supplies every visible Launcher text in English, simplified Chinese, Japanese or traditional
 * Chinese, picked by the process-wide Language value. Use sets Language once from the profile's
 * choice and the Windows UI culture, and every property and method then reads it through T on each
 * call. Nothing is cached, so after Use the next read of any string returns the new language; text
 * already placed on screen keeps the old one until it is read again. Methods that take values
 * splice them in at the place each language's word order needs. Size formats byte counts, and the
 * Error overloads turn exceptions and EvriliaError codes into reasons that fit inside sentences
 * such as FlashFailed and UpdateFailed.
 */
using Evrilia.Core;
using Evrilia.Core.Profiles;
using System.Globalization;

namespace Evrilia.Launcher;

/// <summary>What the Launcher says. Every visible string goes through here, so the sentence
/// the user sees and the sentence the source holds are the same.</summary>
internal static class Strings
{
    /// <summary>
    /// Derived from Language on every read: "zh-CN" becomes "zh", "zh-TW" becomes "zhtw", and any
    /// other value passes through unchanged, so "ja" stays "ja" and "en" stays "en". Because it
    /// follows Language, it only gives the right code after Use has run.
    /// </summary>
    public static string InstallerLanguage => Language == "zh-CN" ? "zh"
        : Language == "zh-TW" ? "zhtw"
        : Language;

    /// <summary>What a card-writing window says when the Helper never connected to answer
    /// it. One wording for every window, because the condition is the same: the cause is
    /// in the logs.</summary>
    public static string HelperConnectionTimeout => T(
        "The card writer did not connect. Open Logs for details.",
        "写卡助手未连接，请打开「日志」查看详情。",
        "カード書き込みツールに接続できませんでした。詳細はログを開いて確認してください。",
        "寫卡助手未連線，請開啟「日誌」查看詳情。");

    /// <summary>
    /// Starts as "en", so any string read before Use is English. Only Use can change it, through
    /// the private setter. T recognizes exactly "zh-CN", "ja" and "zh-TW", and any other stored
    /// value shows English.
    /// </summary>
    public static string Language { get; private set; } = "en";

    /// <summary>
    /// Stores whatever ProfileLanguage.Resolve returns for the choice and
    /// CultureInfo.CurrentUICulture, with no further check. The value is static, so the change
    /// applies to every window in the process at once.
    /// </summary>
    public static void Use(string choice) => Language = ProfileLanguage.Resolve(choice, CultureInfo.CurrentUICulture);

    /// <summary>
    /// The parameter order is english, simplified, japanese, traditional, which differs from the
    /// order of the switch arms, so a new string must pass its texts in parameter order. String
    /// matching in a switch is exact and case-sensitive, so "zh-cn" falls through to English. All
    /// four arguments are built before the switch runs, so an interpolated argument is formatted
    /// four times even though only one result is kept.
    /// </summary>
    private static string T(string english, string simplified, string japanese, string traditional) => Language switch
    {
        "zh-CN" => simplified,
        "ja" => japanese,
        "zh-TW" => traditional,
        _ => english,
    };

    /// <summary>
    /// Each property here is expression-bodied and calls T on every read. Storing the result in a
    /// field or static initializer would freeze it in the language active at that moment.
    /// </summary>
    public static string AppName => T("Evrilia Launcher", "Evrilia 启动器", "Gizletランチャー", "Evrilia 啟動器");
    public static string Apps => T("Apps", "应用", "アプリ", "應用");
    public static string Store => T("Store", "商店", "ストア", "商店");
    /// <summary>
    /// The English text says "card", while both Chinese texts name a TF card outright. The
    /// Flash-page strings below follow the same split.
    /// </summary>
    public static string Flash => T("Flash a card", "刷写 TF 卡", "カード書き込み", "刷寫 TF 卡");
    public static string Settings => T("Settings", "设置", "設定", "設定");
    public static string Cancel => T("Cancel", "取消", "キャンセル", "取消");
    public static string Close => T("Close", "关闭", "閉じる", "關閉");
    public static string Retry => T("Try again", "重试", "再試行", "重試");
    public static string Refresh => T("Refresh", "刷新", "更新", "刷新");
    public static string Delete => T("Delete", "删除", "削除", "刪除");
    public static string Rename => T("Rename", "重命名", "名前を変更", "重新命名");
    public static string Save => T("Save", "保存", "保存", "保存");
    /// <summary>
    /// Progress labels end with the single ellipsis character "…", not three periods. Installing,
    /// Downloading and the Stage strings use the same character.
    /// </summary>
    public static string Loading => T("Loading…", "加载中…", "読み込み中…", "加載中…");
    public static string Favorites => T("Favorites", "收藏", "お気に入り", "收藏");
    public static string AllApps => T("All apps", "全部应用", "すべてのアプリ", "全部應用");
    public static string ImportPackage => T("Import .gzl", "导入 .gzl", ".gzlをインポート", "導入 .gzl");
    public static string CheckAppUpdates => T("Check for updates", "检查更新", "更新を確認", "檢查更新");
    public static string Open => T("Open", "打开", "開く", "開啟");
    public static string Running => T("Running", "运行中", "実行中", "運行中");
    public static string AddFavorite => T("Add to favorites", "加入收藏", "お気に入りに追加", "加入收藏");
    public static string RemoveFavorite => T("Remove from favorites", "取消收藏", "お気に入りから削除", "取消收藏");
    public static string Update => T("Update", "更新", "更新", "更新");
    public static string Uninstall => T("Uninstall", "卸载", "アンインストール", "解除安裝");
    public static string UpdateAvailable => T("Update available", "有更新", "更新あり", "有更新");
    /// <summary>
    /// A full sentence with its own final period, shown on its own. It is not one of the lowercase
    /// fragments that get spliced into another sentence.
    /// </summary>
    public static string NoApps => T("No apps yet. Find some in the Store, or import a .gzl package.",
        "还没有应用。去商店看看，或导入一个 .gzl 安装包。",
        "アプリはまだありません。ストアから入手するか、.gzlパッケージをインポートしてください。",
        "還沒有應用。去商店看看，或導入一個 .gzl 安裝包。");
    public static string GoToStore => T("Open the Store", "打开商店", "ストアを開く", "開啟商店");
    public static string Installing => T("Installing…", "正在安装…", "インストール中…", "正在安裝…");
    public static string Downloading => T("Downloading…", "正在下载…", "ダウンロード中…", "正在下載…");
    public static string DownloadCenter => T("Download Center", "下载中心", "ダウンロードセンター", "下載中心");
    public static string NoDownloads => T("No downloads", "没有下载任务", "ダウンロードはありません", "沒有下載任務");
    public static string CancelDownload => T("Cancel download", "取消下载", "ダウンロードをキャンセル", "取消下載");
    public static string DownloadCancelling => T("Cancelling…", "正在取消…", "キャンセル中…", "正在取消…");
    public static string DownloadCancelled => T("Download cancelled", "已取消下载", "ダウンロードをキャンセルしました", "已取消下載");
    public static string MirrorDomain => T("Mirror domain", "镜像域名", "ミラードメイン", "鏡像網域");
    public static string MirrorInvalid => T("Enter a domain like mirror.example.com",
        "请输入域名，例如 mirror.example.com",
        "mirror.example.com のようなドメインを入力してください",
        "請輸入網域，例如 mirror.example.com");
    public static string RestoreOfficialSource => T("Restore official source", "恢复官方源", "公式の配信元に戻す", "恢復官方來源");
    /// <summary>
    /// The name is inserted as given, with no quoting or trimming. English and Japanese put it
    /// first and both Chinese texts put it last, so the sentence has to be built per language and
    /// cannot be a prefix plus the name.
    /// </summary>
    public static string Installed(string name) => T(
        name + " is installed.",
        "已安装 " + name + "。",
        name + "をインストールしました。",
        "已安裝 " + name + "。");
    public static string UninstallTitle(string name) => T(
        "Uninstall " + name + "?",
        "卸载 " + name + "？",
        name + "をアンインストールしますか？",
        "解除安裝 " + name + "？");
    /// <summary>
    /// This text states a rule for the user: uninstalling removes the app for every profile but
    /// keeps each profile's saves. It is shown alongside UninstallTitle, which carries the app's
    /// name.
    /// </summary>
    public static string UninstallBody => T(
        "The app is removed for every profile. Each profile keeps its saves, so installing it again carries on from there.",
        "应用会从所有 Profile 中移除。每个 Profile 的存档都会保留，重新安装后可以接着玩。",
        "すべてのプロフィールからアプリが削除されます。セーブデータはプロフィールごとに残るため、再インストール後に続きから利用できます。",
        "應用會從所有 Profile 中移除。每個 Profile 的存檔都會保留，重新安裝後可以接著玩。");
    public static string AppsUpToDate => T("All apps are up to date.",
        "所有应用都是最新版本。", "アプリはすべて最新です。", "所有應用都是最新版本。");
    /// <summary>
    /// Only English has a singular form: 1 gives "1 app can be updated." and 3 gives "3 apps can be
    /// updated.". The other three languages use the count as is. A count of 0 still produces "0
    /// apps can be updated.", with no special case.
    /// </summary>
    public static string UpdatesFound(int count) => T(
        count == 1 ? "1 app can be updated." : $"{count} apps can be updated.",
        $"{count} 个应用可以更新。", $"{count}件のアプリを更新できます。", $"{count} 個應用程式可以更新。");
    public static string LocalPackage => T("Installed from a file", "从文件安装", "ファイルからインストール済み", "從檔案安裝");
    public static string Version(string version) => T("Version " + version, "版本 " + version, "バージョン " + version, "版本 " + version);
    /// <summary>
    /// This holds only the description text. No file pattern such as "*.gzl" is part of it, so the
    /// pattern has to be paired with it wherever it is used.
    /// </summary>
    public static string PackageFilter => T("Evrilia package", "Evrilia 安装包", "Gizletパッケージ", "Evrilia 安裝包");
    public static string SearchStore => T("Search the Store", "搜索商店", "ストアを検索", "搜尋商店");
    public static string Featured => T("Featured", "精选", "注目", "精選");
    /// <summary>
    /// The query is wrapped in curly double quotes in English and in both Chinese texts, and in
    /// corner brackets 「」 in Japanese. It is inserted without trimming or escaping.
    /// </summary>
    public static string Results(string query) => T(
        "Results for “" + query + "”", "“" + query + "”的搜索结果", "「" + query + "」の検索結果", "“" + query + "”的搜尋結果");
    /// <summary>
    /// Two empty-result texts: this one for a search that found nothing, and NothingForWindows for
    /// a list with no apps at all for this PC. Both English sentences end with a period.
    /// </summary>
    public static string NothingFound => T("Nothing found for Windows.", "没有找到能在 Windows 上运行的应用。",
        "Windows向けの結果はありません。", "沒有找到能在 Windows 上運行的應用。");
    public static string NothingForWindows => T("No apps for this PC yet.", "暂时还没有适合这台电脑的应用。",
        "このPCに対応するアプリはまだありません。", "暫時還沒有適合這台電腦的應用。");
    public static string StoreOffline => T("The Store cannot be reached. Check the internet connection.",
        "无法连接商店，请检查网络。", "ストアに接続できません。ネットワーク接続を確認してください。", "無法連接商店，請檢查網路。");
    public static string Get => T("Install", "安装", "インストール", "安裝");
    public static string InstalledBadge => T("Installed", "已安装", "インストール済み", "已安裝");
    public static string Back => T("Back", "返回", "戻る", "返回");
    public static string Screenshots => T("Screenshots", "截图", "スクリーンショット", "螢幕截圖");
    public static string Controls => T("Controls", "操作", "操作方法", "操作");
    public static string Details => T("Details", "详情", "詳細", "詳情");
    public static string License => T("License", "许可证", "ライセンス", "許可證");
    public static string Developer => T("Developer", "开发者", "開発者", "開發者");
    public static string ViewOnWeb => T("View on portal.example", "在 portal.example 查看", "portal.exampleで見る", "在 portal.example 查看");
    public static string LoadMore => T("Load more", "加载更多", "さらに読み込む", "加載更多");
    public static string Game => T("Game", "游戏", "ゲーム", "遊戲");
    public static string App => T("App", "应用", "アプリ", "應用");

    /// <summary>
    /// Both Chinese texts keep the English word "Profile(s)" instead of translating it. The other
    /// profile strings and the Chinese error texts do the same, so new Chinese profile text should
    /// follow that.
    /// </summary>
    public static string Profiles => T("Profiles", "Profiles", "プロフィール", "Profiles");
    public static string ProfilesHelp => T(
        "Everyone on this PC can have a profile. Apps are shared; saves, favorites, language and appearance belong to each profile.",
        "这台电脑上的每个人都可以有自己的 Profile。应用是共享的，存档、收藏、语言和外观各自独立。",
        "PCを使う人ごとにプロフィールを作成できます。アプリは共有され、セーブデータ、お気に入り、言語、外観はプロフィールごとに保存されます。",
        "這台電腦上的每個人都可以有自己的 Profile。應用是共享的，存檔、收藏、語言和外觀各自獨立。");
    public static string CurrentProfile => T("Current", "当前", "使用中", "目前");
    public static string SwitchTo => T("Switch", "切换", "切り替える", "切換");
    public static string NewProfile => T("New profile", "新建 Profile", "新規プロフィール", "新建 Profile");
    public static string ProfileName => T("Name", "名称", "名前", "名稱");
    public static string DefaultProfileName => T("Default", "默认", "デフォルト", "預設");
    public static string DeleteProfileTitle(string name) => T(
        "Delete " + name + "?",
        "删除 " + name + "？",
        name + "を削除しますか？",
        "刪除 " + name + "？");
    public static string DeleteProfileBody => T(
        "All of this profile's saves, favorites and settings are deleted. This cannot be undone.",
        "这个 Profile 的所有存档、收藏和设置都会被删除，无法恢复。",
        "このプロフィールのセーブデータ、お気に入り、設定がすべて削除されます。この操作は取り消せません。",
        "這個 Profile 的所有存檔、收藏和設定都會被刪除，無法恢復。");
    /// <summary>
    /// A full sentence that tells the user what to do first. It differs from the AppRunning error
    /// fragment, which is lowercase and meant to be embedded.
    /// </summary>
    public static string CloseAppsFirst => T("Close the running apps before switching profiles.",
        "切换 Profile 前请先关闭正在运行的应用。", "プロフィールを切り替える前に、起動中のアプリを終了してください。", "切換 Profile 前請先關閉正在運行的應用。");

    public static string LanguageHeading => T("Language", "语言", "言語", "語言");
    /// <summary>
    /// FollowWindows (language) and ThemeSystem (appearance) share the same Chinese text "跟随
    /// Windows". Only English and Japanese say which Windows setting is meant, so the heading above
    /// each option gives the Chinese reader the context.
    /// </summary>
    public static string FollowWindows => T("Use Windows' language", "跟随 Windows", "Windowsの言語に従う", "跟隨 Windows");

    public static string Appearance => T("Appearance", "外观", "外観", "外觀");
    public static string ThemeSystem => T("Use Windows' setting", "跟随 Windows", "Windowsの設定に従う", "跟隨 Windows");
    public static string ThemeLight => T("Light", "浅色", "ライト", "淺色");
    public static string ThemeDark => T("Dark", "深色", "ダーク", "深色");

    public static string LauncherUpdates => T("Launcher updates", "启动器更新", "ランチャーの更新", "啟動器更新");
    public static string Updates => T("Updates", "更新", "更新", "更新");
    public static string EvriliaOsForR36S => T("Evrilia OS for R36S", "R36S 的 Evrilia OS", "R36S用Gizlet OS", "R36S 的 Evrilia OS");
    /// <summary>
    /// The tag is appended as given after a colon; in Chinese and Japanese that colon is the
    /// full-width "：". No "v" or other prefix is added.
    /// </summary>
    public static string LatestOsRelease(string tag) => T(
        "Latest release: " + tag, "最新发布版本：" + tag, "最新リリース：" + tag, "最新發佈版本：" + tag);
    public static string OsCheckFailed => T("Could not check for Evrilia OS updates.",
        "无法检查 Evrilia OS 更新。", "Evrilia OSの更新を確認できませんでした。", "無法檢查 Evrilia OS 更新。");
    public static string OpenFlash => T("Open Flash", "前往刷机", "カード書き込みを開く", "前往刷寫");
    /// <summary>
    /// Builds the product name plus version in each language; NewLauncher puts the same name and
    /// version into an announcement instead.
    /// </summary>
    public static string CurrentVersion(string version) => T(
        "Evrilia Launcher " + version, "Evrilia 启动器 " + version, "Gizletランチャー " + version, "Evrilia 啟動器 " + version);
    public static string CheckNow => T("Check now", "立即检查", "今すぐ確認", "立即檢查");
    public static string Checking => T("Checking…", "正在检查…", "確認中…", "正在檢查…");
    public static string UpToDate => T("You have the latest version.", "已是最新版本。", "最新バージョンを使用しています。", "已是最新版本。");
    /// <summary>
    /// The time is converted to the PC's local time zone and formatted with "t", the short time
    /// pattern. Interpolation uses CultureInfo.CurrentCulture, not the chosen Language, so a
    /// Japanese profile on an English Windows can show "最終確認：3:45 PM". Only the time is shown,
    /// never the date.
    /// </summary>
    public static string LastChecked(DateTimeOffset when) => T(
        $"Last checked {when.LocalDateTime:t}", $"上次检查 {when.LocalDateTime:t}", $"最終確認：{when.LocalDateTime:t}", $"上次檢查 {when.LocalDateTime:t}");
    /// <summary>
    /// A full sentence that also tells the user the Launcher keeps working and will retry. No
    /// reason is spliced in, unlike UpdateFailed.
    /// </summary>
    public static string UpdateCheckFailed => T("Could not check for updates. The Launcher keeps working; it will try again shortly.",
        "检查更新失败。启动器可以照常使用，稍后会再试。", "更新を確認できませんでした。ランチャーは引き続き使用できます。しばらくしてから再試行します。",
        "檢查更新失敗。啟動器可以照常使用，稍後會再試。");
    public static string StartWithWindows => T("Open Evrilia Launcher when I sign in to Windows",
        "登录 Windows 后打开 Evrilia 启动器", "Windowsへのサインイン時にGizletランチャーを開く",
        "登入 Windows 後開啟 Evrilia 啟動器");
    public static string DataFolder => T("Data folder", "数据文件夹", "データフォルダー", "資料夾");
    public static string OpenFolder => T("Open folder", "打开文件夹", "フォルダーを開く", "開啟資料夾");
    public static string NewLauncher(string version) => T(
        "Evrilia Launcher " + version + " is available",
        "Evrilia 启动器 " + version + " 已发布",
        "Gizletランチャー " + version + "が利用できます",
        "Evrilia 啟動器 " + version + " 已發佈");
    /// <summary>
    /// The text promises a restart. Its partner is Later, and UpdateWaitsForFlash is the message
    /// for when the install has to wait until a card write finishes.
    /// </summary>
    public static string InstallUpdate => T("Update and restart", "更新并重启", "更新して再起動", "更新並重啓");
    public static string Later => T("Later", "稍后", "あとで", "稍後");
    public static string UpdateDownloading => T("Downloading the update…", "正在下载更新…", "更新をダウンロード中…", "正在下載更新…");
    public static string UpdateVerifying => T("Checking the update's signature…", "正在验证更新签名…", "更新の署名を検証中…", "正在驗證更新簽名…");
    public static string UpdateWaitsForFlash => T(
        "The update installs when the card is written.",
        "写卡完成后再安装更新。", "カードへの書き込みが終わると更新をインストールします。", "寫卡完成後再安裝更新。");
    /// <summary>
    /// The why argument is a lowercase fragment with no final period, such as UpdateUnsigned,
    /// UpdateDevBuild or an Error result. For UpdateUnsigned the English result is "The update
    /// could not be installed: the installer is not signed by Evrilia. This version keeps working."
    /// A why that ends with its own period would produce a doubled period before the second
    /// sentence.
    /// </summary>
    public static string UpdateFailed(string why) => T(
        "The update could not be installed: " + why + ". This version keeps working.",
        "更新未能安装：" + why + "。当前版本仍可正常使用。",
        "更新をインストールできませんでした：" + why + "。現在のバージョンは引き続き使用できます。", "更新未能安裝：" + why + "。目前版本仍可正常使用。");
    /// <summary>
    /// This and UpdateDevBuild are lowercase fragments without a final period, written to be passed
    /// as the why of UpdateFailed rather than shown alone.
    /// </summary>
    public static string UpdateUnsigned => T("the installer is not signed by Evrilia", "安装程序没有 Evrilia 的签名",
        "インストーラーにはGizletの署名がありません", "安裝程式沒有 Evrilia 的簽名");
    public static string UpdateDevBuild => T("this is a development build", "这是开发版本", "開発ビルドです", "這是開發版本");

    /// <summary>
    /// The step headings ChooseCard and ChooseImage below carry their own "1." and "2." numbers
    /// inside the text in every language, so reordering the steps means editing the strings too.
    /// </summary>
    public static string FlashIntro => T("Install or update Evrilia OS on an R36S TF card.",
        "在 R36S 的 TF 卡上安装或更新 Evrilia OS。", "R36SのTFカードにGizlet OSをインストールまたは更新します。", "在 R36S 的 TF 卡上安裝或更新 Evrilia OS。");
    public static string ChooseCard => T("1. Card", "1. 选择 TF 卡", "1. カード", "1. 選擇 TF 卡");
    /// <summary>
    /// The text tells the user that only USB and SD card readers are listed and that the PC's own
    /// disks never appear. It describes the listing rule to the user; this class does not do the
    /// filtering.
    /// </summary>
    public static string NoCards => T("Insert the TF card in a card reader. Only USB and SD card readers are listed; this PC's own disks never are.",
        "请把 TF 卡插入读卡器。这里只列出 USB 和 SD 读卡器，电脑自身的磁盘不会出现。",
        "TFカードをカードリーダーに挿入してください。USBまたはSDカードリーダーのみが表示され、このPCのディスクは表示されません。",
        "請把 TF 卡插入讀卡機。這裡只列出 USB 和 SD 讀卡機，電腦自身的磁碟不會出現。");
    /// <summary>
    /// The number is interpolated with CultureInfo.CurrentCulture. A small int such as 2 gives
    /// "Disk 2", "磁盘 2", "ディスク 2" or "磁碟 2".
    /// </summary>
    public static string Disk(int number) => T($"Disk {number}", $"磁盘 {number}", $"ディスク {number}", $"磁碟 {number}");
    public static string NoVolumeName => T("no volume name", "无卷标", "ボリューム名なし", "無磁碟區標籤");
    public static string LargeDisk => T("Over 256 GB: probably not a TF card",
        "超过 256 GB，可能不是 TF 卡", "256 GB超。TFカードではない可能性があります", "超過 256 GB，可能不是 TF 卡");
    public static string StockCard => T("Looks like the stock card: its games will be lost",
        "像是原厂卡，上面的游戏会全部丢失", "出荷時のカードと思われます。保存されているゲームは失われます", "像是原廠卡，上面的遊戲會全部丟失");
    /// <summary>
    /// LargeDisk, StockCard and HasEvrilia are short labels describing a listed card, not
    /// sentences. Only StockCard carries a warning about data loss.
    /// </summary>
    public static string HasEvrilia => T("Has Evrilia OS", "已装有 Evrilia OS", "Evrilia OSあり", "已裝有 Evrilia OS");

    public static string ChooseImage => T("2. Image", "2. 选择镜像", "2. イメージ", "2. 選擇映像檔");
    public static string OfficialImage => T("Latest Evrilia OS", "最新版 Evrilia OS", "最新のGizlet OS", "最新版 Evrilia OS");
    /// <summary>
    /// Same label as OfficialImage with the tag added in parentheses. English uses ASCII
    /// parentheses, while both Chinese texts and Japanese use the full-width （）.
    /// </summary>
    public static string OfficialImageVersion(string tag) => T(
        "Latest Evrilia OS (" + tag + ")",
        "最新版 Evrilia OS（" + tag + "）",
        "最新のGizlet OS（" + tag + "）",
        "最新版 Evrilia OS（" + tag + "）");
    public static string LocalImage => T("An image file on this PC", "这台电脑上的镜像文件", "このPC上のイメージファイル", "這台電腦上的映像檔檔案");
    public static string Browse => T("Browse…", "浏览…", "参照…", "瀏覽…");
    public static string NoFileChosen => T("No file chosen", "未选择文件", "ファイル未選択", "未選擇檔案");
    public static string ImageFilter => T("Card image", "TF 卡镜像", "カードイメージ", "TF 卡映像檔");

    /// <summary>
    /// WriteCard erases the whole card and UpdateCard keeps user data; UpdateCardBody spells out
    /// what is kept. Both labels end in "…" because each opens a further step instead of acting at
    /// once; Erase is the final button without it.
    /// </summary>
    public static string WriteCard => T("Erase and write…", "清空并写入…", "消去して書き込む…", "清空並寫入…");
    public static string UpdateCard => T("Update card…", "更新卡片…", "カードを更新…", "更新卡片…");
    public static string UpdateCardBody => T(
        "Replace the boot and system partitions and keep installed Gizlets, profiles, saves, Wi-Fi networks and settings.",
        "替换启动和系统分区，保留已安装的 Gizlets、用户资料、存档、Wi-Fi 网络和设置。",
        "起動・システムパーティションを更新し、インストール済みのGizlet、プロフィール、セーブデータ、Wi-Fiネットワークと設定を保持します。",
        "替換開機和系統分割區，保留已安裝的 Gizlets、使用者資料、存檔、Wi-Fi 網路和設定。");
    /// <summary>
    /// A full sentence reported after a successful update that keeps the user's data. It is
    /// distinct from FlashDone, which is shown after a full erase-and-write.
    /// </summary>
    public static string CardUpdated => T(
        "Evrilia OS was updated and your data was kept. You can now eject the card.",
        "Evrilia OS 已更新，卡上的数据已保留。现在可以弹出卡片。",
        "Evrilia OSを更新しました。データは保持されています。カードを取り出せます。",
        "Evrilia OS 已更新，卡上的資料已保留。現在可以退出卡片。");
    /// <summary>
    /// The reason follows a complete sentence, separated by a space in English and with no space in
    /// the other languages. It suits the two EvriliaError texts that are full sentences: for
    /// CardUpdateIncompatible the English result is "Could not update the card. The card and image
    /// need matching Evrilia OS partitions and the local profiles layout. Nothing was written."
    /// </summary>
    public static string CardUpdateFailed(string reason) => T(
        "Could not update the card. " + reason,
        "无法更新卡片。" + reason,
        "カードを更新できませんでした。" + reason,
        "無法更新卡片。" + reason);

    /// <summary>
    /// EraseTitle, EraseBody and TypeToConfirm together make up the confirmation for a full erase.
    /// Erase is the wording for the button that carries it out.
    /// </summary>
    public static string EraseTitle => T("Erase this card?", "清空这张卡？", "このカードを消去しますか？", "清空這張卡？");
    public static string EraseBody => T("Everything on this card will be erased and cannot be recovered.",
        "卡上的所有数据都会被清除，无法恢复。", "このカードのデータはすべて消去され、復元できません。", "卡上的所有資料都會被清除，無法恢復。");
    /// <summary>
    /// English shows the name bare after "type", while both Chinese texts wrap it in curly quotes
    /// and Japanese in corner brackets. The name is inserted exactly as given, so what the user
    /// must type matches the value passed.
    /// </summary>
    public static string TypeToConfirm(string name) => T(
        "To confirm, type " + name,
        "请输入“" + name + "”以确认",
        "確認のため「" + name + "」と入力してください",
        "請輸入“" + name + "”以確認");
    /// <summary>
    /// Same words as WriteCard but without the trailing "…", since this button performs the erase
    /// instead of opening a further step.
    /// </summary>
    public static string Erase => T("Erase and write", "清空并写入", "消去して書き込む", "清空並寫入");

    /// <summary>
    /// A full sentence that asks the user to check the card and confirm again. It is distinct from
    /// the DiskGone error fragment, which is embedded in FlashFailed.
    /// </summary>
    public static string CardChanged => T("The card changed since it was chosen. Check it and confirm again.",
        "选择之后卡发生了变化，请检查后重新确认。", "選択後にカードが変わりました。カードを確認してから、もう一度お試しください。", "選擇之後卡發生了變化，請檢查後重新確認。");
    public static string PreparingImage => T("Preparing the image…", "正在准备镜像…", "イメージを準備中…", "正在準備映像檔…");
    /// <summary>
    /// AskingPermission and PermissionDenied pair up. The denial sentence already ends with
    /// "Nothing was written.", so showing NothingWritten after it would say the same thing twice.
    /// </summary>
    public static string AskingPermission => T("Windows asks for permission to write the card…",
        "Windows 正在请求写卡权限…", "Windowsがカードへの書き込み許可を求めています…", "Windows 正在請求寫卡權限…");
    public static string PermissionDenied => T("Permission was not given. Nothing was written.",
        "没有获得权限，未写入任何内容。", "承認されなかったため、書き込みは行われませんでした。", "沒有獲得權限，未寫入任何內容。");
    /// <summary>
    /// StageChecking, StageWriting and StageVerifying are in-progress labels ending in "…", unlike
    /// FlashDone, which is a finished sentence with instructions.
    /// </summary>
    public static string StageChecking => T("Checking the card and image…", "正在检查卡和镜像…", "カードとイメージを確認中…", "正在檢查卡和映像檔…");
    public static string StageWriting => T("Writing…", "正在写入…", "書き込み中…", "正在寫入…");
    public static string StageVerifying => T("Reading back to verify…", "正在读回校验…", "読み戻して検証中…", "正在讀取驗證…");
    public static string FlashDone => T("Done. Eject the card, put it in the R36S and switch it on.",
        "完成。弹出卡，插进 R36S 开机。", "完了しました。カードを取り出し、R36Sに挿入して電源を入れてください。",
        "完成。彈出卡，插進 R36S 開機。");
    /// <summary>
    /// The why comes after a colon, as a fragment from Error(EvriliaError) or HelperUntrusted. For
    /// example: "The card was not written: the image is larger than the card". No final period is
    /// added, so the fragment supplies none and the sentence ends without one.
    /// </summary>
    public static string FlashFailed(string why) => T("The card was not written: " + why, "写卡失败：" + why,
        "カードに書き込めませんでした：" + why, "寫卡失敗：" + why);
    public static string NothingWritten => T("Nothing was written.", "未写入任何内容。", "書き込みは行われませんでした。", "未寫入任何內容。");
    /// <summary>
    /// A lowercase fragment with no period, meant as the why of FlashFailed.
    /// </summary>
    public static string HelperUntrusted => T("the card writer is not the one this Launcher was installed with",
        "写卡程序不是随这个启动器安装的那一个", "カード書き込みツールがランチャーに付属のものと一致しません", "寫卡程式不是隨這個啟動器安裝的那一個");
    public static string Logs => T("Logs", "日志", "ログ", "日誌");
    /// <summary>
    /// A full sentence advising the user to check the log for private details before sharing it.
    /// OpenGitHubIssue and CopyLogs are the matching action labels.
    /// </summary>
    public static string LogsIntro => T("Review the log for private details before pasting it into a GitHub issue.",
        "将日志粘贴到 GitHub Issue 前，请检查是否包含私人信息。", "GitHubでIssueを作成する前に、ログに個人情報が含まれていないか確認してください。",
        "將日誌貼上到 GitHub Issue 前，請檢查是否包含私人資訊。");
    /// <summary>
    /// NoLogs covers a log that does not exist yet, and LogReadFailed covers a log that could not
    /// be read. The two cases get different texts.
    /// </summary>
    public static string NoLogs => T("No launcher logs yet.", "暂无启动器日志。", "ランチャーのログはまだありません。", "暫無啟動器日誌。");
    public static string LogReadFailed => T("Could not read the launcher log.",
        "无法读取启动器日志。", "ランチャーのログを読み込めません。", "無法讀取啟動器日誌。");
    public static string CopyLogs => T("Copy logs", "复制日志", "ログをコピー", "複製日誌");
    public static string LogsCopied => T("Logs copied.", "已复制日志。", "ログをコピーしました。", "已複製日誌。");
    public static string OpenGitHubIssue => T("Open GitHub Issue", "打开 GitHub Issue", "GitHubのIssueフォームを開く", "開啟 GitHub Issue");

    /// <summary>
    /// Uses decimal units, 10^6 and 10^9, not 1024. Below 1,000,000,000 bytes the value is shown in
    /// whole MB: 734,003,200 gives "734 MB", and 999,600,000 gives "1000 MB" because rounding
    /// happens after the test. From 10^9 upward one optional decimal is kept: 31,914,983,424 gives
    /// "31.9 GB" and 64,000,000,000 gives "64 GB". The decimal separator follows
    /// CultureInfo.CurrentCulture, so German shows "31,9 GB". The units are not translated, and
    /// zero or negative input takes the MB branch.
    /// </summary>
    public static string Size(long bytes) => bytes < 1_000_000_000
        ? string.Create(CultureInfo.CurrentCulture, $"{bytes / 1_000_000.0:0} MB")
        : string.Create(CultureInfo.CurrentCulture, $"{bytes / 1_000_000_000.0:0.#} GB");

    /// <summary>An error explained; the reason carries its own translation.</summary>
    public static string Error(Exception e) => e switch
    {
        EvriliaException g => Error(g.Error),
        System.Net.Http.HttpRequestException or TaskCanceledException =>
            T("the network did not answer", "网络没有响应", "ネットワークから応答がありません", "網路沒有響應"),
        _ => e.Message,
    };

    /// <summary>
    /// Most results are lowercase fragments without a final period. They are meant to be placed
    /// inside FlashFailed, UpdateFailed or similar sentences, for example "The card was not
    /// written: the image is larger than the card". CardUpdateIncompatible and
    /// CardUpdateBootFiles are full sentences that already end with "Nothing was written." A
    /// code not listed here shows its enum name, untranslated.
    /// </summary>
    public static string Error(EvriliaError error) => error switch
    {
        EvriliaError.PackageUnreadable => T("the package is not a valid .gzl file",
            "安装包不是有效的 .gzl 文件", "有効な.gzlファイルではありません", "安裝包不是有效的 .gzl 檔案"),
        EvriliaError.PackageTooLarge => T("the package is too large", "安装包太大", "パッケージが大きすぎます", "安裝包太大"),
        EvriliaError.PackageBadPath or EvriliaError.PackageLink or EvriliaError.PackageDuplicatePath
            or EvriliaError.PackageEncrypted => T("the package contains files that cannot be installed safely",
            "安装包里有无法安全安装的文件", "安全にインストールできないファイルがパッケージに含まれています", "安裝包里有無法安全安裝的檔案"),
        EvriliaError.PackageBadManifest or EvriliaError.PackageNoManifest => T("the package's manifest.json is missing or invalid",
            "安装包的 manifest.json 缺失或无效", "パッケージのmanifest.jsonが見つからないか、無効です", "安裝包的 manifest.json 缺失或無效"),
        EvriliaError.PackageChecksums => T("the package's files do not match its CHECKSUMS",
            "安装包内的文件与 CHECKSUMS 不一致", "パッケージのファイルがCHECKSUMSと一致しません", "安裝包內的檔案與 CHECKSUMS 不一致"),
        EvriliaError.PackageService => T("background services do not run on Windows",
            "后台服务不能在 Windows 上运行", "バックグラウンドサービスはWindowsでは動作しません", "後台服務不能在 Windows 上運行"),
        EvriliaError.PackageWrongPlatform => T("the package is not for Windows on this PC's processor",
            "这个安装包不适用于这台电脑的 Windows 和处理器", "このパッケージはこのPCのWindowsまたはプロセッサーに対応していません",
            "這個安裝包不適用於這台電腦的 Windows 和處理器"),
        EvriliaError.PackageNoEntry or EvriliaError.PackageEntryNotExecutable => T("the package's program is not a Windows program for this PC",
            "安装包里的程序不是适用于这台电脑的 Windows 程序", "パッケージのプログラムはこのPCのWindowsで実行できません", "安裝包里的程式不是適用於這台電腦的 Windows 程式"),
        EvriliaError.PackageDownloadMismatch => T("the download was damaged; try again", "下载的文件已损坏，请重试",
            "ダウンロードしたファイルが破損しています。もう一度お試しください", "下載的檔案已損壞，請重試"),
        EvriliaError.AppRunning => T("the app is running; close it first", "应用正在运行，请先关闭", "アプリは実行中です。先に終了してください",
            "應用正在運行，請先關閉"),
        EvriliaError.AppNotInstalled => T("the app is not installed", "应用未安装", "アプリはインストールされていません", "應用未安裝"),
        EvriliaError.AppOtherRepository => T("an app with the same ID from another source is installed",
            "已安装了来自其他来源、ID 相同的应用", "同じIDのアプリが別の配布元からインストールされています", "已安裝了來自其他來源、ID 相同的應用"),
        EvriliaError.ProfileNotFound => T("the profile no longer exists", "这个 Profile 已不存在", "プロフィールはすでに削除されています", "這個 Profile 已不存在"),
        EvriliaError.ProfileCurrent => T("the current profile cannot be deleted", "不能删除当前 Profile",
            "使用中のプロフィールは削除できません", "不能刪除目前 Profile"),
        EvriliaError.ProfileLast => T("the last profile cannot be deleted", "不能删除最后一个 Profile", "最後のプロフィールは削除できません",
            "不能刪除最後一個 Profile"),
        EvriliaError.ProfileBadName => T("choose another name (1 to 40 characters, not used by another profile)",
            "请换一个名称（1 到 40 个字符，不能与其他 Profile 重复）", "ほかのプロフィールで使われていない名前を1～40文字で入力してください",
            "請換一個名稱（1 到 40 個字符，不能與其他 Profile 重復）"),
        EvriliaError.StoreUnavailable => T("the Store cannot be reached", "无法连接商店", "ストアに接続できません", "無法連接商店"),
        EvriliaError.StoreNoPackage => T("there is no package for this PC", "没有适合这台电脑的安装包",
            "このPC用のパッケージがありません", "沒有適合這台電腦的安裝包"),
        EvriliaError.StoreNotReady => T("the release is still being checked; try again in a minute",
            "这个版本还在检查中，请一分钟后再试", "リリースを確認中です。1分ほどしてからお試しください",
            "這個版本還在檢查中，請一分鐘後再試"),
        EvriliaError.SignatureInvalid => T("the signature is not valid", "签名无效", "署名が無効です", "簽名無效"),
        EvriliaError.UpdateBadManifest => T("the update information is invalid", "更新信息无效", "更新情報が無効です", "更新資訊無效"),
        EvriliaError.UpdateDownloadMismatch => T("the downloaded installer does not match",
            "下载的安装程序校验不一致", "ダウンロードしたインストーラーが一致しません", "下載的安裝程式驗證不一致"),
        EvriliaError.ImageBadChecksum => T("the image does not match its checksum",
            "镜像校验不一致", "イメージのチェックサムが一致しません", "映像檔驗證不一致"),
        EvriliaError.ImageBadLayout => T("the file is not an R36S card image",
            "这个文件不是 R36S 的镜像", "このファイルはR36S用のカードイメージではありません", "這個檔案不是 R36S 的映像檔"),
        EvriliaError.ImageTooLarge => T("the image is larger than the card", "镜像比卡还大", "イメージがカードの容量を超えています",
            "映像檔比卡還大"),
        EvriliaError.DiskGone => T("the card changed or was taken out; nothing was written",
            "卡被更换或拔出，未写入任何内容", "カードが交換または取り外されたため、書き込みは行われませんでした", "卡被更換或拔出，未寫入任何內容"),
        EvriliaError.DiskRefused => T("this disk may not be written",
            "不允许写入这个磁盘", "このディスクには書き込めません", "不允許寫入這個磁碟"),
        EvriliaError.WriteFailed or EvriliaError.Stream => T("writing failed; the card may need to be written again",
            "写入失败，可能需要重新写卡", "書き込みに失敗しました。カードに書き込み直す必要がある場合があります", "寫入失敗，可能需要重新寫卡"),
        EvriliaError.DiskVerifyFailed => T("the card did not read back as written; try another card or reader",
            "读回校验不一致，请换一张卡或读卡器", "読み戻したデータが書き込んだ内容と一致しません。別のカードかリーダーをお試しください",
            "讀取驗證不一致，請換一張卡或讀卡機"),
        EvriliaError.CardUpdateIncompatible => T("The card and image need matching Evrilia OS partitions and the local profiles layout. Nothing was written.",
            "卡片与镜像须使用相同的 Evrilia OS 分区及本地用户资料布局。没有写入任何内容。",
            "カードとイメージのGizlet OSパーティションおよびローカルプロフィールの構成が一致している必要があります。書き込みは行われませんでした。",
            "卡片與映像檔須使用相同的 Evrilia OS 分割區及本機使用者資料配置。沒有寫入任何內容。"),
        EvriliaError.CardUpdateBootFiles => T("Use the Evrilia OS update script to keep setup.ini and authorized_keys on the boot partition. Nothing was written.",
            "请使用 Evrilia OS 更新脚本保留启动分区上的 setup.ini 和 authorized_keys。没有写入任何内容。",
            "起動パーティションのsetup.iniとauthorized_keysを保持するには、Evrilia OS更新スクリプトを使ってください。書き込みは行われませんでした。",
            "請使用 Evrilia OS 更新指令碼保留開機分割區上的 setup.ini 和 authorized_keys。沒有寫入任何內容。"),
        _ => error.ToString(),
    };
}
