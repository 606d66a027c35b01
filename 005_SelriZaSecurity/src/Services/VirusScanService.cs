/*
 * Scores the third-party apps on an ADB-connected Android device for adware, cleaner-style and
 * notification-abuse traits, and can remove them or flag them for manual action. ScanDevice first
 * builds an inventory from several package-listing commands and one package dump per app. It
 * caches those dumps so AnalyzePackage can match lowercase marker strings against them and add up
 * a 0-100 risk score. Results at or above the report threshold are sorted by band and preceded by
 * a summary entry. Successful uninstalls and MarkAsClean add packages to an in-memory, per-device
 * clean set that later scans skip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;

namespace SelriZa.Security.Services;

/// <summary>
/// Its only state is the ADB helper, the dump cache from the latest inventory and the per-device
/// clean sets, so clean marks last only as long as one instance does.
/// </summary>
public class VirusScanService
{
    /// <summary>
    /// Score bands used by sorting, labels, counts and suggested actions: 80 and up is high, 55 to
    /// 79 is medium and 35 to 54 is low. ShouldIncludeInReport drops anything below 35 from the
    /// scan list.
    /// </summary>
    private const int HighRiskThreshold = 80;
    private const int MediumRiskThreshold = 55;
    private const int ReportThreshold = 35;

    /// <summary>
    /// Every device command reaches this helper through RunDeviceAdbDetailed, which puts the quoted
    /// -s device selector in front of the command text.
    /// </summary>
    private readonly AdbManagerService _adb = new();
    /// <summary>
    /// Holds the package dumps from the most recent BuildUserAppInventory run, keyed by package
    /// name. The whole dictionary is swapped on each run, so GetPackageDump only returns dumps from
    /// the current scan, and an empty string for a package that was not dumped.
    /// </summary>
    private Dictionary<string, string> _inventoryDumpCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds one set of skipped package names per ADB device id, both compared case-insensitively.
    /// MarkAsClean and each successful uninstall add to it, and ScanDevice leaves these packages
    /// out of analysis.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> cleanedByDevice = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each entry is tested as a substring of the lowercased package name, so short entries such as
    /// the last two match any package that contains them. In AnalyzePackage a hit raises the score
    /// to at least 90. In IsProtectedCleanupTarget a hit lifts the shield that otherwise keeps a
    /// default launcher or browser from being removed.
    /// </summary>
    private readonly string[] knownAdware =
    {
        "com.rlk.weathers",
        "io.supercent.linkedcubic",
        "com.game.minicraft",
        "musicplayer.mp3player",
        "com.dftpro.packagelistapp",
        "com.trllly",
        "com.cliffs.pro",
        "com.kuxin.ad",
        "com.magic.cleaner",
        "com.fast.cleaner",
        "com.smart.cleaner",
        "com.example.phonefinder",
        "com.device.locator.map.your.way",
        "com.find.my.phone.launcher.clap.track.device.location",
        "com.findmyphone.bywhistle.easilyfindphone.whistlephonefinder",
        "com.fast.media.linkdownloader.player.home",
        "com.all.video.downloadmanager",
        "com.yt.videodownloader.allvideodownloader",
        "com.allvideodownlaoder.wihvpn.videodownlaoder.alldownloader",
        "com.bose.videodownloader.allvideodownloader",
        "all.video.downloader.video.downloader.videodownloader",
        "com.videodownload.browser.videodownloader",
        "com.goodlifestudios.videodownloader",
        "com.allvideodownloader.video.downloader.savevideos.allinone",
        "videoplayer.videodownloader.downloader",
        "com.m24apps.socialvideo",
        "nova.all.video.downloader",
        "all.video.downloader",
        "videodownloader",
        "download.videobrowser.videobrowser",
        "com.videostreamplayer.vidstream",
        "com.smart.qrcode.barcode.object.pdf.scanner",
        "com.wifikeyview.wifikeyrecovery.wifi.passwordview.wifispeedtest.wifianalyzer.password.show",
        "com.jkappsinc.hiddencameradetector.spycameradetector",
        "soft.apps.supper.torch.flashlight",
        "com.dbffreebie.webview",
        "com.fakecallapp",
        "com.onlineplayer.onlinemedia",
        "com.quickcash.gurujiapps",
        "com.twinfile.delete",
        "com.fastvideos.downloaderforfbandinsta",
        "com.sketappo.compass.simplcompass",
        "com.lionsnowe.BraveFlashlight",
        "com.lamvpn.vpnlam",
        "com.flix.zone.stream.chill.tv.video.watch.films.online",
        "com.frame.hub.vieo.enjoy.family.cinema.stream",
        "com.pdf.reader.viewer.word.sheet.ppt.reader.document",
        "com.pdf.reader.viewer.word.sheet.ppt.reader.free",
        "com.pdf.reader.document.viewerpdf",
        "com.pdf.reader.image.fast.free",
        "com.sketappo.all.data.recovery.allfilesrecovers",
        "com.magnifier.zoom.version.look.earth",
        "com.oxamsoul.worldenfender",
        "com.golden.tiger.win.earn.cash.money.game",
        "com.ruby.cat.cash.earn.money.fast.real.game",
        "com.rush.cash.earn.fast.real.money.game",
        "theanders",
        "anders"
    };

    /// <summary>
    /// Checked by MatchesCleanerDatabase with an equality test, a dotted-prefix test and a plain
    /// substring test. A hit sets a floor of 95 in AnalyzePackage and makes a default launcher or
    /// browser count as suspicious.
    /// </summary>
    private readonly string[] cleanerPackagePatterns =
    {
        "com.pokettrack.fincoin",
        "com.zoopclean.animeat",
        "trendyol.com",
        "com.pdfviewer.prodoc",
        "com.nefisyemektarifler",
        "com.dreamgames.royalmatch",
        "kanald.view",
        "com.easybrain.backgammon",
        "com.block.juggle",
        "com.akinon.jumbo",
        "com.oakgames.linked224",
        "net.peakgames.yuzbir",
        "aplicacion.tiempo",
        "com.bigstarkids.wordtrip",
        "cbg.android.showtv",
        "aegean.secretnotepad",
        "tr.atv",
        "com.inomera.sm",
        "com.androdev.enguzelili",
        "com.basarimobile.android",
        "com.firstclassapp.secm",
        "com.oakever.tiletrip",
        "com.dmall.mfandroid"
    };

    /// <summary>
    /// Only exact, case-insensitive matches count here (see IsAggressiveAdPackage). A hit sets the
    /// floor to 100, which is also the cap, so the package always scores 100 and is listed unless
    /// it is protected or excluded.
    /// </summary>
    private readonly string[] aggressiveAdPackageOverrides =
    {
        "com.a101kapida.android",
        "com.allfiles.viewer",
        "com.amvg.milliyet.main",
        "com.bilyoner.app",
        "com.digiturk.iq.mobil",
        "com.gleamgenius.saxics",
        "com.hiya.star",
        "com.okteyl.mackolik",
        "com.packclean.clutter.cleat",
        "com.positive.ceptesok",
        "com.sporx",
        "com.zhiliaoapp.musically.go",
        "hurriyet.mobil.android",
        "io.vole.sportz",
        "ma.safe.bn",
        "my.tasks.mtt",
        "tennis.go.tgo",
        "view.magnifier.vmnm"
    };

    /// <summary>
    /// Each entry is tested as a substring of the trimmed, lowercased app label, so broad entries
    /// such as cleaner, booster and optimizer match every label that contains them. A hit sets a
    /// floor of 88 and unlocks the name-dependent bonuses in AnalyzePackage. BuildRiskAnalysis also
    /// counts it as suspicious metadata.
    /// </summary>
    private readonly string[] suspiciousDisplayNameKeywords =
    {
        "procleaner",
        "pro cleaner",
        "phone cleaner pro",
        "phone cleaner p",
        "neecocleaner",
        "neeco cleaner",
        "auraclean",
        "aura clean",
        "litescrub",
        "lite scrub",
        "easy gold mining",
        "lite calculator",
        "vita mahjong",
        "clean up",
        "cleanup",
        "view magnifier",
        "magnifier",
        "all files viewer",
        "file viewer",
        "file manager",
        "smart manager",
        "device care",
        "phone master",
        "phone guard",
        "security center",
        "security master",
        "virus cleaner",
        "virus shield",
        "junk remover",
        "clean master",
        "junk cleaner",
        "phone cleaner",
        "super cleaner",
        "speed cleaner",
        "cache cleaner",
        "smart cleaner",
        "easy cleaner",
        "ai cleaner",
        "storage cleaner",
        "memory cleaner",
        "ram cleaner",
        "junk files",
        "junk file",
        "junk remover",
        "duplicate remover",
        "duplicate file",
        "duplicate photo",
        "photo cleaner",
        "fast charging",
        "battery saver",
        "battery optimizer",
        "xsx video downloader",
        "all video downloader",
        "phone cooling",
        "cpu cooler",
        "vpn cleaner",
        "antivirus cleaner",
        "app lock cleaner",
        "phone booster",
        "storage booster",
        "cleaner",
        "booster",
        "optimizer",
        "theanders",
        "the anders",
        "anders"
    };

    /// <summary>
    /// Substrings looked for in the lowercased package dump. Any single hit counts as an ad signal,
    /// which adds 18 on its own and more when combined with overlay, notification or sideload
    /// signals.
    /// </summary>
    private readonly string[] adSdkMarkers =
    {
        "admob",
        "unityads",
        "applovin",
        "startapp",
        "facebook ads",
        "chartboost",
        "adcolony",
        "vungle",
        "ironsource",
        "inmobi",
        "fyber",
        "mbridge",
        "mintegral",
        "com.google.android.gms.ads",
        "ads sdk",
        "appsflyer",
        "adservice",
        "interstitialad",
        "rewardedad"
    };

    /// <summary>
    /// Substrings of the lowercased package name, checked by ContainsKeyword. Short entries such as
    /// mod or push also match inside longer words. A hit adds 14 to the score and makes a default
    /// launcher or browser count as suspicious.
    /// </summary>
    private readonly string[] suspiciousKeywords =
    {
        "hack",
        "crack",
        "mod",
        "cheat",
        "inject",
        "spy",
        "stealer",
        "tracker",
        "adservice",
        "notify",
        "push",
        "cleaner",
        "booster",
        "locker",
        "cleanmaster",
        "phonecleaner",
        "junkcleaner",
        "memorycleaner",
        "duplicatefile",
        "duplicatephoto",
        "fastcharging",
        "batterysaver",
        "batteryoptimizer",
        "cpucooler",
        "phonemaster",
        "securitymaster",
        "phonefinder",
        "videobrowser",
        "downloadmanager",
        "linkdownloader",
        "allvideodownloader",
        "all.video.downloader",
        "hiddencamera",
        "spycamera",
        "qrcode",
        "barcode",
        "allfilesrecover",
        "wifikey",
        "passwordview",
        "theanders",
        "anders"
    };

    /// <summary>
    /// Component-name fragments looked for in the lowercased dump. Any hit adds 22 and also counts
    /// toward the hidden background profile when the app has no launcher entry.
    /// </summary>
    private readonly string[] suspiciousServiceMarkers =
    {
        "floatingservice",
        "overlayservice",
        "pushservice",
        "notifyservice",
        "cleanerservice",
        "adservice",
        "popupservice",
        "backgroundservice",
        "foregroundservice",
        "notificationservice"
    };

    /// <summary>
    /// Receiver-name fragments looked for in the lowercased dump. Any hit adds 20 and, like the
    /// service markers, feeds the hidden background profile.
    /// </summary>
    private readonly string[] suspiciousReceiverMarkers =
    {
        "bootreceiver",
        "installreceiver",
        "notificationreceiver",
        "adreceiver",
        "packageaddedreceiver",
        "screenreceiver",
        "alarmreceiver",
        "campaignreceiver"
    };

    /// <summary>
    /// Each entry found in a lowercased notification text adds one point in
    /// GetNotificationAdHintScore. The list mixes Turkish and English promotional words, and the
    /// Turkish entries keep their dotted and accented letters, which ToLowerInvariant leaves in
    /// place.
    /// </summary>
    private readonly string[] notificationAdKeywords =
    {
        "kampanya",
        "indirim",
        "fırsat",
        "teklif",
        "kazan",
        "coin",
        "ödül",
        "reklam",
        "cleaner",
        "booster",
        "install now",
        "download now",
        "şimdi yükle",
        "şimdi indir"
    };

    /// <summary>
    /// Matched with a plain StartsWith in IsProtectedPackage, with no dot boundary, so each entry
    /// covers every package name that begins with its characters. Protected packages are skipped
    /// when the inventory is built, are never listed in scan results and are never counted as
    /// notification spam.
    /// </summary>
    private readonly string[] protectedPrefixes =
    {
        // Android / Stock
        "android",
        "com.android",
        "com.google",
        "com.google.android",
        "com.google.ar",
        "com.google.mainline",

        // Samsung
        "com.samsung",
        "com.sec",
        "com.samsung.android",
        "com.samsung.aasaservice",
        "com.samsung.systemui",
        "com.samsung.klmsagent",
        "com.samsung.knox",
        "com.skms",

        // Xiaomi / Redmi / POCO
        "com.miui",
        "com.xiaomi",
        "com.mi",
        "com.mi.android",
        "com.mi.global",
        "com.duokan",
        "com.msa",
        "com.android.thememanager",
        "com.android.updater",
        "com.android.fileexplorer",
        "cn.wps.xiaomi",

        // Huawei / Honor
        "com.huawei",
        "com.hihonor",
        "com.honor",
        "com.honor.android",
        "com.huawei.hwid",
        "com.huawei.systemmanager",
        "com.huawei.android",
        "com.huawei.phoneservice",

        // Transsion (Tecno, Infinix, Itel)
        "com.transsion",
        "com.transsnet",
        "com.infinix",
        "com.tecno",
        "com.itel",
        "com.phoenix",
        "com.xos",
        "com.hios",
        "com.carlcare",

        // General Mobile
        "com.generalmobile",
        "tr.com.generalmobile",
        "com.android.gm",

        // OPPO / Realme / OnePlus
        "com.oppo",
        "com.oplus",
        "com.coloros",
        "com.heytap",
        "com.nearme",
        "com.realme",
        "com.oneplus",
        "net.oneplus",
        "com.pref.kb.op",

        // VIVO
        "com.vivo",
        "com.iqoo",

        // Lenovo / Motorola
        "com.motorola",
        "com.lenovo",
        "com.zui.launcher",

        // Nokia / HMD Global
        "com.nokia",
        "com.hmdglobal",

        // Asus
        "com.asus",

        // Sony
        "com.sony",

        // LG
        "com.lge",

        // Meizu
        "com.meizu",

        // ZTE / Nubia
        "com.zte",
        "com.nubia",

        // MediaTek / Qualcomm / UNISOC
        "com.mediatek",
        "com.qualcomm",
        "com.qti",
        "com.unisoc",
        "com.spreadtrum",
        "com.spd",
        "org.codeaurora",

        // OEM generic
        "vendor."
    };

    /// <summary>
    /// Exact-name matches that IsProtectedPackage also treats as protected. Several of them already
    /// fall under a protected prefix, and the rest are protected only through this list.
    /// </summary>
    private readonly string[] trustedBrowsers =
    {
        "com.android.chrome",
        "com.android.browser",
        "com.sec.android.app.sbrowser",
        "org.mozilla.firefox",
        "com.brave.browser",
        "com.microsoft.emmx",
        "com.opera.browser",
        "com.duckduckgo.mobile.android"
    };

    /// <summary>
    /// Exact-name matches that IsProtectedPackage treats as protected, in addition to the prefix
    /// list.
    /// </summary>
    private readonly string[] trustedLaunchers =
    {
        "com.sec.android.app.launcher",
        "com.google.android.apps.nexuslauncher",
        "com.miui.home",
        "com.mi.android.globallauncher",
        "com.huawei.android.launcher",
        "com.oppo.launcher",
        "com.vivo.launcher",
        "com.transsion.phoenix",
        "com.transsion.launcherx",
        "com.tecno.launcher",
        "com.infinix.xlauncher",
        "com.hihonor.android.launcher",
        "com.honor.android.launcher",
        "com.generalmobile.launcher3",
        "com.oneplus.launcher",
        "com.realme.launcher",
        "com.motorola.launcher3",
        "com.nokia.launcher",
        "com.asus.launcher"
    };

    /// <summary>
    /// Prefixes, matched with StartsWith, for packages kept out of the scan list, the notification
    /// abuser list, the cleanup advice rows and the spam candidates. UninstallPackages refuses them
    /// with the same message it uses for packages it cannot confirm as user apps.
    /// </summary>
    private readonly string[] excludedReportPrefixes =
    {
        "com.whatsapp",
        "com.facebook",
        "com.instagram",
        "com.spotify",
        "com.netflix",
        "com.linkedin",
        "org.telegram",
        "com.telegram",
        "com.sahibinden",
        "com.letgo",
        "com.dolap.android",
        "com.arabam.android",
        "com.vava.cars",
        "com.vavacars",
        "com.google.android.youtube",
        "com.shazam.android",
        "com.openai.chatgpt",
        "com.osp.app.signin",
        "com.amazon.appmanager",
        "com.aura.oobe.samsung.gl",
        "com.snap.camerakit.plugin.v1",
        "com.sec.android.app.samsungapps",
        "com.sec.android.app.galaxyfinder",
        "com.android.calculator2",
        "com.sec.android.app.popupcalculator",
        "com.miui.calculator",
        "com.google.android.calculator",
        "com.vakifbank.mobile",
        "com.akbank.android.apps.akbank_direkt",
        "com.ykb.android",
        "com.yapikredi.android",
        "com.garanti.cepsubesi",
        "com.tmobtech.halkbank",
        "com.denizbank.mobildeniz",
        "com.tmobtech.ziraatbank",
        "com.ziraat.ziraatmobil",
        "com.ziraat",
        "ziraat",
        "com.isbank.mobile",
        "com.finansbank.mobile.cepsube",
        "com.qnbfinansbank.cepsube",
        "com.ingbanktr.mobile",
        "com.kuveytturk.mobil",
        "com.turkekonomi.bankasi",
        "com.teb",
        "com.albarakaturk.mobil",
        "com.turkiyefinans.mobile",
        "com.sekerbank.mobile",
        "com.evvara",
        "com.perakendesatis",
        "com.companyname"
    };

    /// <summary>
    /// Maps raw installer package names to display labels for NormalizeInstallSource. Its keys also
    /// mark an installer as a known store in IsLikelySideloadSource, although the adb and null keys
    /// are already treated as sideload before that lookup.
    /// </summary>
    private readonly Dictionary<string, string> installerNameMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["com.android.vending"] = "Google Play",
        ["com.sec.android.app.samsungapps"] = "Galaxy Store",
        ["com.huawei.appmarket"] = "Huawei AppGallery",
        ["com.xiaomi.market"] = "GetApps",
        ["com.amazon.venezia"] = "Amazon Appstore",
        ["adb"] = "ADB",
        ["null"] = "Belirsiz / ADB"
    };

    /// <summary>
    /// Returns an empty list when the device has no usable ADB id. It also returns the still-empty
    /// list if cancellation is seen inside the loop, because results is only filled after the loop.
    /// Otherwise the first element is the summary entry, followed by the reported apps.
    /// </summary>
    public List<ScanResult> ScanDevice(DeviceInfo device, CancellationToken cancellationToken = default)
    {
        var results = new List<ScanResult>();
        var adbDeviceId = GetAdbDeviceId(device);

        if (string.IsNullOrWhiteSpace(adbDeviceId))
        {
            return results;
        }

        // A set fetched for this device id is shared by reference, so an uninstall that finishes
        // while this scan runs is also seen by the loop below.
        HashSet<string> cleanSet = GetCleanSet(adbDeviceId);
        // The inventory must be built before any AnalyzePackage call, because building it replaces
        // _inventoryDumpCache, which AnalyzePackage reads through GetPackageDump.
        var userApps = BuildUserAppInventory(adbDeviceId);
        // The inventory is already ordered by app label and then by package name, so this list
        // keeps that order. The Distinct step is a case-insensitive guard.
        var list = userApps
            .Select(x => x.PackageName ?? string.Empty)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The inventory comes from a dictionary with the same case-insensitive comparer, so the
        // package names are unique and ToDictionary cannot meet a duplicate key.
        Dictionary<string, UserAppProfile> inventoryMap = userApps
            .Where(x => !string.IsNullOrWhiteSpace(x.PackageName))
            .ToDictionary(x => x.PackageName, x => x, StringComparer.OrdinalIgnoreCase);

        var userPackageSet = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
        // These two settings are read again here, separately from the copies read while building
        // the inventory. Here they drive the active-listener and active-accessibility scoring in
        // AnalyzePackage.
        HashSet<string> enabledNotificationListeners = GetEnabledPackagesFromSetting(adbDeviceId, "enabled_notification_listeners");
        HashSet<string> enabledAccessibilityServices = GetEnabledPackagesFromSetting(adbDeviceId, "enabled_accessibility_services");
        var defaultLauncher = GetDefaultLauncherPackage(adbDeviceId);
        var defaultBrowser = GetDefaultBrowserPackage(adbDeviceId);
        // Notification ad lines are only attributed to packages in userPackageSet, so a system
        // app's promotional notifications never count.
        HashSet<string> notificationSpamPackages = GetNotificationSpamPackages(adbDeviceId, userPackageSet);

        // A default launcher or browser that is not a listed user app is blanked. Only third-party
        // defaults can get the default-app score and appear in the summary, and a system default
        // shows as not found.
        if (string.IsNullOrWhiteSpace(defaultLauncher) || !userPackageSet.Contains(defaultLauncher))
        {
            defaultLauncher = string.Empty;
        }

        if (string.IsNullOrWhiteSpace(defaultBrowser) || !userPackageSet.Contains(defaultBrowser))
        {
            defaultBrowser = string.Empty;
        }

        // totalUserApps counts every listed package. analyzedUserApps below leaves out the ones in
        // the clean set.
        var totalUserApps = list.Count;
        var analyzedUserApps = 0;
        var detailedReportResults = new List<ScanResult>();
        foreach (var package in list)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return results;
            }

            // Packages marked clean or removed earlier in this instance's life are skipped and are
            // not counted as analyzed.
            if (cleanSet.Contains(package))
            {
                continue;
            }

            analyzedUserApps++;
            // Fallback profile with only a name. With no cached dump it is scored from name,
            // installer and settings signals alone.
            if (!inventoryMap.TryGetValue(package, out UserAppProfile profile))
            {
                profile = new UserAppProfile { PackageName = package };
            }

            ScanResult result = AnalyzePackage(
                profile,
                enabledNotificationListeners,
                enabledAccessibilityServices,
                notificationSpamPackages,
                defaultLauncher,
                defaultBrowser);

            // Only packages that are neither protected nor excluded and that reach the report
            // threshold are kept.
            if (ShouldIncludeInReport(result))
            {
                detailedReportResults.Add(result);
            }
        }

        // Orders the high band first, then medium, then low. Within a band it sorts by descending
        // score and then by package name. Example: scores 60, 92, 40 and 85 come out as 92, 85,
        // 60, 40.
        results = detailedReportResults
            .OrderBy(x => GetRiskSortOrder(x.RiskScore))
            .ThenByDescending(x => x.RiskScore)
            .ThenBy(x => x.Package)
            .ToList();

        var listedUserApps = results.Count;
        // The band counts use the same thresholds as GetRiskLevelLabel, so they agree with the
        // label written into each result's first reason.
        var highRiskCount = results.Count(x => x.RiskScore >= HighRiskThreshold);
        var mediumRiskCount = results.Count(x => x.RiskScore >= MediumRiskThreshold && x.RiskScore < HighRiskThreshold);
        var lowRiskCount = results.Count(x => x.RiskScore >= ReportThreshold && x.RiskScore < MediumRiskThreshold);
        var noRiskCount = results.Count(x => x.RiskScore < ReportThreshold);
        // Both sets hold package names, not service names, so a package with several enabled
        // services counts once. Services owned by system packages are not counted.
        var activeListenerCount = enabledNotificationListeners.Count(x => userPackageSet.Contains(x));
        var activeAccessibilityCount = enabledAccessibilityServices.Count(x => userPackageSet.Contains(x));
        var notificationSpamCount = notificationSpamPackages.Count;

        // The summary is placed at index 0 with a fixed marker package name and a score of 0. Its
        // reasons are Turkish label-and-count lines built from the numbers above.
        results.Insert(0, new ScanResult
        {
            Package = "__SUMMARY__",
            ApkPath = string.Empty,
            RiskScore = 0,
            InstallSource = string.Empty,
            SuggestedAction = "Özet",
            IsDefaultLauncher = false,
            IsDefaultBrowser = false,
            Reasons = new List<string>
            {
                $"Toplam user app: {totalUserApps}",
                $"Analiz edilen: {analyzedUserApps}",
                $"Listelenen: {listedUserApps}",
                $"Yüksek Risk: {highRiskCount}",
                $"Orta Risk: {mediumRiskCount}",
                $"Düşük Risk: {lowRiskCount}",
                $"Risksiz: {noRiskCount}",
                "Varsayılan launcher: " + FormatSummaryPackage(defaultLauncher),
                "Varsayılan browser: " + FormatSummaryPackage(defaultBrowser),
                $"Aktif notification listener sayısı: {activeListenerCount}",
                $"Aktif accessibility service sayısı: {activeAccessibilityCount}",
                $"Notification spam adayı sayısı: {notificationSpamCount}"
            }
        });

        return results;
    }

    /// <summary>
    /// The name is trimmed and lowercased, then compared for equality only. A package that merely
    /// contains a listed name does not count.
    /// </summary>
    public bool IsAggressiveAdPackage(string package)
    {
        if (string.IsNullOrWhiteSpace(package))
        {
            return false;
        }

        var lowered = package.Trim().ToLowerInvariant();
        return aggressiveAdPackageOverrides.Any(x => lowered.Equals(x, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns true only if this single package was removed. A refused, unverified or failed
    /// package returns false.
    /// </summary>
    public bool Uninstall(DeviceInfo device, string package)
    {
        var report = UninstallPackages(device, new[] { package });
        return report.SuccessCount > 0;
    }

    /// <summary>
    /// Each requested package passes three gates: it must be a current user app and not excluded,
    /// it must not be a protected cleanup target, and the removal command must then succeed. Every
    /// package adds one action row, whatever the outcome.
    /// </summary>
    public CleanupReport UninstallPackages(DeviceInfo device, IEnumerable<string> packages)
    {
        var report = new CleanupReport
        {
            Title = "Kaldırma raporu"
        };

        var adbDeviceId = GetAdbDeviceId(device);
        // Without an ADB id the report holds a single failed ADB row and no package is tried.
        if (string.IsNullOrWhiteSpace(adbDeviceId))
        {
            report.Actions.Add(new CleanupActionResult
            {
                Target = "ADB",
                Action = "Kaldırma",
                Success = false,
                Detail = "ADB erişimi olan bir cihaz seçilmeli."
            });
            return report;
        }

        // The user-package set is read fresh at this point, so a stale scan result for a package
        // that is already gone is refused rather than retried.
        HashSet<string> currentPackages = new(GetUserPackagesRobust(adbDeviceId), StringComparer.OrdinalIgnoreCase);
        string defaultLauncher = GetDefaultLauncherPackage(adbDeviceId);
        string defaultBrowser = GetDefaultBrowserPackage(adbDeviceId);
        // Blank entries are dropped, names are trimmed, and names that differ only in case are
        // tried once.
        var requestedPackages = packages
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var package in requestedPackages)
        {
            // Excluded apps get the same refusal text as packages missing from the user list.
            if (!currentPackages.Contains(package) || IsExcludedFromReport(package))
            {
                report.Actions.Add(new CleanupActionResult
                {
                    Target = package,
                    Action = "Kaldırma",
                    Success = false,
                    Detail = "User app listesinde doğrulanamadığı için kaldırılmadı."
                });
                continue;
            }

            // A default launcher or browser reaches removal only when it is flagged as adware or
            // cleaner. Core platform packages are always refused.
            if (IsProtectedCleanupTarget(package, defaultLauncher, defaultBrowser))
            {
                report.Actions.Add(new CleanupActionResult
                {
                    Target = package,
                    Action = "Kaldırma",
                    Success = false,
                    Detail = "Varsayılan launcher/browser veya çekirdek Google servis paketi olduğu için kaldırılmadı."
                });
                continue;
            }

            // A default app that gets this far is flagged. Its default role is cleared first, and
            // those results are ignored; removal is attempted in any case.
            if (IsCurrentDefaultApp(package, defaultLauncher, defaultBrowser))
            {
                ClearPackageDefaults(adbDeviceId, package);
            }

            CleanupActionResult uninstallResult = UninstallUserPackageRobust(adbDeviceId, package);
            report.Actions.Add(uninstallResult);

            // A removed package joins the device's clean set, so the next ScanDevice skips it even
            // if a stale listing still shows it.
            if (uninstallResult.Success)
            {
                GetCleanSet(adbDeviceId).Add(package);
            }
        }

        return report;
    }

    /// <summary>
    /// Collects active notification listeners, notification ad candidates and a third-party default
    /// browser, each with a Turkish label after the package name. Only user apps count here, taken
    /// from the plain pm listing, and protected or excluded packages are skipped.
    /// </summary>
    public List<string> GetNotificationAbusers(DeviceInfo device)
    {
        var abusers = new List<string>();
        var adbDeviceId = GetAdbDeviceId(device);

        if (string.IsNullOrWhiteSpace(adbDeviceId))
        {
            return abusers;
        }

        HashSet<string> userPackageSet = new(GetPackages(adbDeviceId, true), StringComparer.OrdinalIgnoreCase);
        HashSet<string> enabledNotificationListeners = GetEnabledPackagesFromSetting(adbDeviceId, "enabled_notification_listeners");
        HashSet<string> spamLikePackages = GetNotificationSpamPackages(adbDeviceId, userPackageSet);
        foreach (var listener in enabledNotificationListeners)
        {
            if (userPackageSet.Contains(listener) && !IsProtectedPackage(listener) && !IsExcludedFromReport(listener))
            {
                abusers.Add(listener + " (aktif bildirim dinleyici)");
            }
        }

        foreach (var candidate in spamLikePackages)
        {
            if (userPackageSet.Contains(candidate) && !IsProtectedPackage(candidate) && !IsExcludedFromReport(candidate))
            {
                abusers.Add(candidate + " (bildirim reklam adayı)");
            }
        }

        var defaultBrowser = GetDefaultBrowserPackage(adbDeviceId);
        if (!string.IsNullOrWhiteSpace(defaultBrowser) &&
            userPackageSet.Contains(defaultBrowser) &&
            !IsProtectedPackage(defaultBrowser) &&
            !IsExcludedFromReport(defaultBrowser))
        {
            abusers.Add(defaultBrowser + " (varsayılan tarayıcı)");
        }

        // Distinct compares the whole labelled text, so one package can appear once for each label
        // it earns.
        return abusers.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Only the browser step changes the device. Every other row is advice that is added with
    /// Success false, so it shows up as something the user must handle by hand.
    /// </summary>
    public CleanupReport CleanNotificationSpam(DeviceInfo device)
    {
        var report = new CleanupReport
        {
            Title = "Bildirim / reklam temizleme raporu"
        };

        var adbDeviceId = GetAdbDeviceId(device);
        if (string.IsNullOrWhiteSpace(adbDeviceId))
        {
            report.Actions.Add(new CleanupActionResult
            {
                Target = "ADB",
                Action = "Temizleme",
                Success = false,
                Detail = "ADB erişimi olan bir cihaz seçilmeli."
            });
            return report;
        }

        HashSet<string> currentPackages = new(GetPackages(adbDeviceId, true), StringComparer.OrdinalIgnoreCase);
        HashSet<string> enabledListeners = GetEnabledPackagesFromSetting(adbDeviceId, "enabled_notification_listeners");
        HashSet<string> enabledAccessibility = GetEnabledPackagesFromSetting(adbDeviceId, "enabled_accessibility_services");
        HashSet<string> spamLikePackages = GetNotificationSpamPackages(adbDeviceId, currentPackages);

        // Only browsers found by an exact package match are touched. For each one, notifications
        // are denied and the browser's data is left alone.
        foreach (var browser in GetInstalledBrowserNotificationTargets(adbDeviceId))
        {
            var notificationDisableResult = DisableBrowserNotifications(adbDeviceId, browser);
            // DisableBrowserNotifications returns a synthetic result with Success output and exit
            // code 0 on its first working command, so this check passes for it.
            bool notificationDisabled = IsAdbSuccess(notificationDisableResult);
            report.Actions.Add(new CleanupActionResult
            {
                Target = browser,
                Action = "Tarayıcı verisini temizleme",
                Success = notificationDisabled,
                Detail = TranslateAdbDetail(notificationDisableResult, notificationDisabled, "Tarayıcı verisi temizlendi.")
            });
        }

        // Each active listener that is a user app and not excluded becomes a failed advice row.
        foreach (var listener in enabledListeners)
        {
            if (currentPackages.Contains(listener) && !IsExcludedFromReport(listener))
            {
                report.Actions.Add(new CleanupActionResult
                {
                    Target = listener,
                    Action = "Bildirim dinleyicisi kontrolü",
                    Success = false,
                    Detail = "Aktif bildirim dinleyicisi bulundu. Ayarlardan kapatılması önerilir."
                });
            }
        }

        // Packages that are already reported as listeners are skipped, so a package holding both
        // roles is listed once.
        foreach (var package in enabledAccessibility.Where(x => !enabledListeners.Contains(x)))
        {
            if (currentPackages.Contains(package) && !IsExcludedFromReport(package))
            {
                report.Actions.Add(new CleanupActionResult
                {
                    Target = package,
                    Action = "Accessibility kontrolü",
                    Success = false,
                    Detail = "Accessibility servisi aktif. Gerekirse önce kapatılmalı."
                });
            }
        }

        // Spam candidates come from notification dump text and are only flagged for manual review.
        foreach (var package in spamLikePackages)
        {
            if (currentPackages.Contains(package) && !IsExcludedFromReport(package))
            {
                report.Actions.Add(new CleanupActionResult
                {
                    Target = package,
                    Action = "Bildirim reklam kontrolü",
                    Success = false,
                    Detail = "Bildirim tabanlı reklam şüphesi var. Uygulama manuel incelenmeli."
                });
            }
        }

        // A third-party default launcher is reported so the user can switch away from it before
        // removing it.
        var defaultLauncher = GetDefaultLauncherPackage(adbDeviceId);
        if (!string.IsNullOrWhiteSpace(defaultLauncher) &&
            currentPackages.Contains(defaultLauncher) &&
            !IsProtectedPackage(defaultLauncher) &&
            !IsExcludedFromReport(defaultLauncher))
        {
            report.Actions.Add(new CleanupActionResult
            {
                Target = defaultLauncher,
                Action = "Varsayılan launcher kontrolü",
                Success = false,
                Detail = "Varsayılan başlatıcı seçili. Gerekirse önce değiştirin."
            });
        }

        // The same advice for a third-party default browser.
        var defaultBrowser = GetDefaultBrowserPackage(adbDeviceId);
        if (!string.IsNullOrWhiteSpace(defaultBrowser) &&
            currentPackages.Contains(defaultBrowser) &&
            !IsProtectedPackage(defaultBrowser) &&
            !IsExcludedFromReport(defaultBrowser))
        {
            report.Actions.Add(new CleanupActionResult
            {
                Target = defaultBrowser,
                Action = "Varsayılan browser kontrolü",
                Success = false,
                Detail = "Varsayılan tarayıcı seçili. Gerekirse önce değiştirin."
            });
        }

        return report;
    }

    /// <summary>
    /// Does nothing without an ADB id. The name is stored as given, without trimming, and later
    /// lookups ignore case.
    /// </summary>
    public void MarkAsClean(DeviceInfo device, string package)
    {
        var adbDeviceId = GetAdbDeviceId(device);
        if (string.IsNullOrWhiteSpace(adbDeviceId))
        {
            return;
        }

        var cleanSet = GetCleanSet(adbDeviceId);
        cleanSet.Add(package);
    }

    /// <summary>
    /// Scores one app from its cached dump, its installer and the device-wide sets. Database and
    /// name matches set score floors with Math.Max, and every other signal adds to the score; the
    /// total is then clamped to 0-100. Example: a sideloaded launcher app with an empty installer,
    /// overlay permission, an ad SDK and no other hits gets 12 + 20 (overlay with ads) + 18 + 24
    /// (sideload combos) + 30 (overlay) + 18 (ads) + 20 (sideload with a risky signal) = 142, which
    /// is clamped to 100.
    /// </summary>
    private ScanResult AnalyzePackage(
        UserAppProfile appProfile,
        HashSet<string> enabledNotificationListeners,
        HashSet<string> enabledAccessibilityServices,
        HashSet<string> notificationSpamPackages,
        string defaultLauncher,
        string defaultBrowser)
    {
        var package = appProfile?.PackageName ?? string.Empty;
        var rawInstaller = appProfile?.Installer ?? string.Empty;
        // The display label for the result. Sideload detection below uses the raw installer
        // instead.
        var installer = NormalizeInstallSource(rawInstaller);
        // Empty when the package was not dumped in the current inventory run, in which case every
        // dump-based flag below is false.
        var dump = GetPackageDump(appProfile);
        var lowerDump = dump.ToLowerInvariant();
        var lowerPackage = package.ToLowerInvariant();
        // The profile's label is preferred. BuildUserAppInventory already falls back to the
        // package name, so the dump is only parsed again for fallback profiles.
        var appName = !string.IsNullOrWhiteSpace(appProfile?.AppName)
            ? appProfile.AppName
            : ExtractAppNameFromDump(dump, package);
        var lowerAppName = appName.ToLowerInvariant();
        var isDefaultLauncher = package.Equals(defaultLauncher, StringComparison.OrdinalIgnoreCase);
        var isDefaultBrowser = package.Equals(defaultBrowser, StringComparison.OrdinalIgnoreCase);
        var isExcludedFromReport = IsExcludedFromReport(package);

        // An empty installer, null, adb, a package-installer installer, or any installer missing
        // from installerNameMap counts as sideloaded.
        var isSideloaded = IsLikelySideloadSource(rawInstaller);
        var hasCleanerDatabaseMatch = MatchesCleanerDatabase(package);
        var isAggressiveAdPackage = IsAggressiveAdPackage(package);
        var hasSuspiciousName = HasSuspiciousDisplayName(appName);
        var hasOverlay = lowerDump.Contains("system_alert_window");
        var hasAccessibility = enabledAccessibilityServices.Contains(package);
        // The declared flag comes from dump text. The active flag on the line above comes from the
        // secure setting, and the two are scored differently.
        var hasDeclaredAccessibilityService = lowerDump.Contains("bind_accessibility_service") || lowerDump.Contains("accessibilityservice");
        var hasNotificationListener = enabledNotificationListeners.Contains(package);
        var hasDeclaredNotificationService = lowerDump.Contains("bind_notification_listener_service") || lowerDump.Contains("notificationlistenerservice");
        var hasAdSignals = adSdkMarkers.Any(x => lowerDump.Contains(x));
        // Any one of the boot or unlock markers counts. boot_completed also matches inside the
        // longer markers.
        var hasAutoStart = lowerDump.Contains("receive_boot_completed") ||
                           lowerDump.Contains("boot_completed") ||
                           lowerDump.Contains("quickboot_poweron") ||
                           lowerDump.Contains("locked_boot_completed") ||
                           lowerDump.Contains("user_present");
        var hasUnknownInstallPermission = lowerDump.Contains("request_install_packages");
        var hasPackageDeletePermission = lowerDump.Contains("delete_packages");
        var hasNotificationEnabled = lowerDump.Contains("post_notifications");
        var hasDeviceAdminPermission = lowerDump.Contains("bind_device_admin") || lowerDump.Contains("device_admin_enabled");
        var hasUsageStatsPermission = lowerDump.Contains("package_usage_stats");
        var hasWriteSettingsPermission = lowerDump.Contains("write_settings");
        var hasAllPackagesVisibility = lowerDump.Contains("query_all_packages");
        var hasBatteryOptimizationBypass = lowerDump.Contains("request_ignore_battery_optimizations");
        var hasMediaProjection = lowerDump.Contains("media_projection");
        var hasFullScreenIntent = lowerDump.Contains("use_full_screen_intent");
        var hasExactAlarm = lowerDump.Contains("schedule_exact_alarm") || lowerDump.Contains("use_exact_alarm");
        var hasForegroundServices = lowerDump.Contains("foreground service") || lowerDump.Contains("startforeground");
        var hasVpnSignals = lowerDump.Contains("bind_vpn_service") || lowerDump.Contains("vpnservice");
        // Feeds the permission count only. The accessibility score itself uses the active and
        // declared flags.
        var accessibilityLikeSignals = hasAccessibility || hasDeclaredAccessibilityService || lowerDump.Contains("canretrievewindowcontent") || lowerDump.Contains("accessibilityevent");
        // Either the inventory flag or launcher or home categories in the dump make the app
        // launcher-like, which rules out the hidden background profile.
        var launcherLikeApp = (appProfile?.HasLauncher == true) || lowerDump.Contains("android.intent.category.launcher") || lowerDump.Contains("android.intent.category.home");
        // Six or more non-overlapping occurrences of the exported marker count as excessive. It
        // only scores when the app name is also suspicious.
        var hasExcessiveExportedComponents = CountOccurrences(lowerDump, " exported=true") >= 6;
        // Counts 14 risky capabilities. Four or more add 18, and six or more add a further 12, so
        // an app with six gets 30 in total from this count.
        var dangerousPermissionCount = CountTrue(
            hasOverlay,
            accessibilityLikeSignals,
            hasNotificationListener || hasDeclaredNotificationService,
            hasUnknownInstallPermission,
            hasPackageDeletePermission,
            hasDeviceAdminPermission,
            hasUsageStatsPermission,
            hasWriteSettingsPermission,
            hasAllPackagesVisibility,
            hasBatteryOptimizationBypass,
            hasMediaProjection,
            hasFullScreenIntent,
            hasExactAlarm,
            hasVpnSignals);
        var hasSuspiciousService = suspiciousServiceMarkers.Any(x => lowerDump.Contains(x));
        var hasSuspiciousReceiver = suspiciousReceiverMarkers.Any(x => lowerDump.Contains(x));
        var isNotificationSpamCandidate = notificationSpamPackages.Contains(package);
        // Overlay permission alone is enough to count as a popup signal. The text markers add
        // cases where overlay is not declared.
        var hasPopupSignals = hasOverlay ||
                              lowerDump.Contains("popup") ||
                              lowerDump.Contains("pop-up") ||
                              lowerDump.Contains("interstitial") ||
                              lowerDump.Contains("floating") ||
                              lowerDump.Contains("draw over other apps");
        // Widens the boot markers with scheduler and restart hints. This wider flag drives
        // scoring, while the narrower hasAutoStart only scores with a suspicious name.
        var hasBootOrBackgroundStart = hasAutoStart ||
                                       lowerDump.Contains("alarmmanager") ||
                                       lowerDump.Contains("jobscheduler") ||
                                       lowerDump.Contains("restartserviceafterboot") ||
                                       lowerDump.Contains("start on boot");
        // A hidden profile needs no launcher entry together with at least one background, overlay,
        // accessibility, notification or suspicious component signal. It adds 24 on its own and 22
        // more when sideloaded.
        var hiddenBackgroundProfile = !launcherLikeApp &&
            (hasOverlay || hasAccessibility || hasDeclaredAccessibilityService || hasNotificationListener || hasDeclaredNotificationService || hasBootOrBackgroundStart || hasSuspiciousService || hasSuspiciousReceiver);

        // From here the order of the checks only affects the order of reasons. The score is a sum
        // with floors, so moving the blocks does not change the total.
        var risk = 0;
        var reasons = new List<string>();
        // Floors use Math.Max, so several database hits do not stack. Example: a cleaner match
        // (95) and a suspicious name (88) give 95 before the additive signals below.
        if (hasCleanerDatabaseMatch)
        {
            risk = Math.Max(risk, 95);
            reasons.Add("Cleaner veritabanı eşleşmesi");
        }

        if (isAggressiveAdPackage)
        {
            risk = Math.Max(risk, 100);
            reasons.Add("Agresif reklam / istenmeyen uygulama veritabanı eşleşmesi");
        }

        if (hasSuspiciousName)
        {
            risk = Math.Max(risk, 88);
            reasons.Add("Supheli uygulama adi: " + appName);
        }

        // A substring test against the lowercased package name, unlike the exact test for the
        // aggressive list.
        if (knownAdware.Any(x => lowerPackage.Contains(x)))
        {
            risk = Math.Max(risk, 90);
            reasons.Add("Bilinen zararlı veritabanında eşleşti");
        }

        // The first of three sideload terms: this flat 12, the pairwise combos further down, and
        // the 20 for sideload with any risky signal near the end. All three stack.
        if (isSideloaded)
        {
            risk += 12;
            reasons.Add("Dış kaynak / belirsiz kaynaktan kuruldu");
        }

        // The package was named in a promotional notification line that scored 2 or more in
        // GetNotificationSpamPackages.
        if (isNotificationSpamCandidate)
        {
            risk += 35;
            reasons.Add("Bildirim tabanlı reklam davranışı");
        }

        // The following four bonuses apply only to apps whose label matched a suspicious keyword,
        // and they stack with each other.
        if (hasSuspiciousName && hasNotificationEnabled)
        {
            risk += 16;
            reasons.Add("Supheli utility uygulamasi bildirim yetkisi istiyor");
        }

        if (hasSuspiciousName && hasAutoStart)
        {
            risk += 16;
            reasons.Add("Supheli utility uygulamasi acilista calisiyor");
        }

        if (hasSuspiciousName && hasOverlay)
        {
            risk += 22;
            reasons.Add("Supheli utility uygulamasi overlay kullaniyor");
        }

        if (hasSuspiciousName && (hasNotificationListener || hasDeclaredNotificationService))
        {
            risk += 24;
            reasons.Add("Supheli utility uygulamasi bildirim akisina mudahil");
        }

        if (hasSuspiciousService)
        {
            risk += 22;
            reasons.Add("Şüpheli servis izi");
        }

        if (hasSuspiciousReceiver)
        {
            risk += 20;
            reasons.Add("Şüpheli broadcast receiver izi");
        }

        // Pairwise combinations are added on top of the single-signal scores below. Example:
        // overlay with an ad SDK gives 20 here plus 30 for overlay and 18 for ads.
        if (hasOverlay && hasAdSignals)
        {
            risk += 20;
            reasons.Add("Popup reklam davranışı kombinasyonu");
        }

        if (hasDeclaredNotificationService && hasAdSignals)
        {
            risk += 18;
            reasons.Add("Bildirim reklam davranışı kombinasyonu");
        }

        if (hasBootOrBackgroundStart && hasPopupSignals)
        {
            risk += 20;
            reasons.Add("Açılışta çalışan popup davranışı");
        }

        if (isSideloaded && hasAdSignals)
        {
            risk += 18;
            reasons.Add("Dış kaynak + reklam SDK kombinasyonu");
        }

        if (isSideloaded && hasOverlay)
        {
            risk += 24;
            reasons.Add("Dış kaynak + overlay kombinasyonu");
        }

        if (isSideloaded && hiddenBackgroundProfile)
        {
            risk += 22;
            reasons.Add("Dış kaynak + gizli arka plan profili");
        }

        if (hasNotificationListener && hasAdSignals)
        {
            risk += 24;
            reasons.Add("Aktif bildirim dinleme + reklam SDK");
        }

        // An active or declared accessibility service together with overlay permission adds 26, on
        // top of the separate accessibility and overlay scores.
        if ((hasAccessibility || hasDeclaredAccessibilityService) && hasOverlay)
        {
            risk += 26;
            reasons.Add("Accessibility + overlay kombinasyonu");
        }

        if (hasExcessiveExportedComponents && hasSuspiciousName)
        {
            risk += 14;
            reasons.Add("Supheli utility icin fazla exported bilesen");
        }

        // The second threshold does not replace the first, so the two stack.
        if (dangerousPermissionCount >= 4)
        {
            risk += 18;
            reasons.Add("Yuksek riskli yetki profili");
        }

        if (dangerousPermissionCount >= 6)
        {
            risk += 12;
            reasons.Add("Agresif yetki birikimi");
        }

        // Substring keywords, such as mod or push, can match inside harmless words in a package
        // name.
        if (ContainsKeyword(package))
        {
            risk += 14;
            reasons.Add("Şüpheli paket adı");
        }

        if (hasOverlay)
        {
            risk += 30;
            reasons.Add("Overlay / ekran üzerine çizim yetkisi");
        }

        // An active accessibility service adds 44. The declared-only 14 below applies only when it
        // is not active, so the two never stack.
        if (hasAccessibility)
        {
            risk += 44;
            reasons.Add("Accessibility servisi aktif");
        }

        if (hasDeclaredAccessibilityService && !hasAccessibility)
        {
            risk += 14;
            reasons.Add("Accessibility servisi tanımlı");
        }

        // An active listener adds 44 and a declared listener service adds 24. Unlike
        // accessibility, both apply when both are present.
        if (hasNotificationListener)
        {
            risk += 44;
            reasons.Add("Bildirim dinleme yetkisi aktif");
        }

        if (hasDeclaredNotificationService)
        {
            risk += 24;
            reasons.Add("Bildirim dinleme servisi tanımlı");
        }

        if (hasBootOrBackgroundStart)
        {
            risk += 14;
            reasons.Add("Cihaz açılışında / arka planda yeniden başlama izi var");
        }

        if (hasAdSignals)
        {
            risk += 18;
            reasons.Add("Reklam SDK izi bulundu");
        }

        if (hasUnknownInstallPermission)
        {
            risk += 18;
            reasons.Add("Play Store dışı APK kurabilir");
        }

        if (hasPackageDeletePermission)
        {
            risk += 16;
            reasons.Add("Uygulama kaldırma yetkisi isteyebilir");
        }

        if (hasDeviceAdminPermission)
        {
            risk += 38;
            reasons.Add("Device admin yetkisi kullanıyor");
        }

        if (hasUsageStatsPermission)
        {
            risk += 12;
            reasons.Add("Kullanım istatistiklerine erişebiliyor");
        }

        if (hasWriteSettingsPermission)
        {
            risk += 12;
            reasons.Add("Sistem ayarlarını değiştirebiliyor");
        }

        if (hasAllPackagesVisibility)
        {
            risk += 14;
            reasons.Add("Tüm paketleri sorgulayabiliyor");
        }

        if (hasBatteryOptimizationBypass)
        {
            risk += 10;
            reasons.Add("Pil optimizasyonunu atlayabiliyor");
        }

        if (hasMediaProjection)
        {
            risk += 18;
            reasons.Add("Ekran yakalama / projection yetkisi izi var");
        }

        if (hasFullScreenIntent)
        {
            risk += 14;
            reasons.Add("Tam ekran bildirim / reklam acma yetkisi izi var");
        }

        if (hasExactAlarm)
        {
            risk += 10;
            reasons.Add("Kesin zamanli arka plan tetikleme izi var");
        }

        if (hasVpnSignals && hasSuspiciousName)
        {
            risk += 12;
            reasons.Add("Supheli utility uygulamasi VPN benzeri servis tanimliyor");
        }

        if ((hasForegroundServices) && hasSuspiciousName && !launcherLikeApp)
        {
            risk += 12;
            reasons.Add("Supheli utility arka planda kalici servis calistiriyor");
        }

        if (hiddenBackgroundProfile)
        {
            risk += 24;
            reasons.Add("Launcher görünmeden arka planda çalışıyor");
        }

        // Also triggered by locker in the package name or magnifier in the label. The test
        // overlaps with the keyword and name checks above, and its 10 stacks with them.
        if (lowerPackage.Contains("cleaner") || lowerAppName.Contains("cleaner") || lowerPackage.Contains("booster") || lowerAppName.Contains("booster") || lowerPackage.Contains("locker") || lowerAppName.Contains("magnifier"))
        {
            risk += 10;
            reasons.Add("Spam kategori profili");
        }

        // Sideloaded apps with at least one risky capability, a hidden profile or an ad SDK get
        // this 20 in addition to the earlier sideload terms.
        if (isSideloaded && (hasOverlay || hasAccessibility || hasDeclaredAccessibilityService || hasNotificationListener || hasDeclaredNotificationService || hasUnknownInstallPermission || hasPackageDeletePermission || hasDeviceAdminPermission || hasAllPackagesVisibility || hasMediaProjection || hasUsageStatsPermission || hasWriteSettingsPermission || hiddenBackgroundProfile || hasAdSignals))
        {
            risk += 20;
            reasons.Add("Play Store dışı / belirsiz kaynaktan kuruldu");
        }

        // Only reachable for a third-party default launcher, because ScanDevice blanks system
        // defaults. The helper treats any sideload, risky signal, keyword or cleaner match as
        // suspicious.
        if (isDefaultLauncher && IsLikelySuspiciousDefaultLauncher(package, isSideloaded, hasOverlay, hasAccessibility || hasDeclaredAccessibilityService, hasDeclaredNotificationService, hasBootOrBackgroundStart))
        {
            risk += 34;
            reasons.Add("Varsayılan başlatıcı olarak şüpheli çalışıyor");
        }

        // The same rule for a third-party default browser. It uses the active listener flag
        // instead of accessibility.
        if (isDefaultBrowser && IsLikelySuspiciousDefaultBrowser(package, isSideloaded, hasOverlay, hasNotificationListener, hasDeclaredNotificationService, hasBootOrBackgroundStart))
        {
            risk += 32;
            reasons.Add("Varsayılan tarayıcı olarak şüpheli çalışıyor");
        }

        // Adds a reason line, but ShouldIncludeInReport later drops excluded packages from the
        // scan list.
        if (isExcludedFromReport)
        {
            reasons.Add("Popüler uygulama olsa da reklam davranışı nedeniyle incelendi");
        }

        // Clamps the total to 0-100. Example: a floor of 95 plus 30 for overlay becomes 100.
        risk = Math.Max(0, Math.Min(100, risk));
        var riskLevel = GetRiskLevelLabel(risk);
        // The band label goes first, so the reasons list always starts with the risk level.
        reasons.Insert(0, "Risk Seviyesi: " + riskLevel);

        // RiskClass, Confidence and ReasonSummary are copied from the inventory's separate
        // rule-based analysis and do not depend on the score. Reasons are de-duplicated ignoring
        // case.
        return new ScanResult
        {
            AppName = appName,
            Package = package,
            ApkPath = appProfile?.ApkPath ?? string.Empty,
            HasLauncherEntry = appProfile?.HasLauncher ?? false,
            FirstInstallTime = appProfile?.FirstInstallTime ?? string.Empty,
            LastUpdateTime = appProfile?.LastUpdateTime ?? string.Empty,
            RiskScore = risk,
            Reasons = reasons.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            InstallSource = installer,
            RiskClass = appProfile?.RiskAnalysis?.RiskClass ?? string.Empty,
            Confidence = appProfile?.RiskAnalysis?.Confidence ?? string.Empty,
            ReasonSummary = BuildReasonSummary(appProfile?.RiskAnalysis?.Reasons),
            SuggestedAction = BuildSuggestedAction(package, hasAccessibility || hasNotificationListener || hasDeviceAdminPermission, isDefaultLauncher, isDefaultBrowser, risk),
            IsDefaultLauncher = isDefaultLauncher,
            IsDefaultBrowser = isDefaultBrowser
        };
    }

    /// <summary>
    /// A result is listed only when it has a package name, is not protected or excluded, and scores
    /// at least 35.
    /// </summary>
    private bool ShouldIncludeInReport(ScanResult result)
    {
        if (result == null || string.IsNullOrWhiteSpace(result.Package))
        {
            return false;
        }

        if (IsProtectedPackage(result.Package))
        {
            return false;
        }

        if (IsExcludedFromReport(result.Package))
        {
            return false;
        }

        return result.RiskScore >= ReportThreshold;
    }

    /// <summary>
    /// Builds one profile per third-party package: it merges four package sources, dumps each
    /// package once, and derives install times, signals, adware flags and a risk class. It also
    /// stores the dumps for AnalyzePackage.
    /// </summary>
    private List<UserAppProfile> BuildUserAppInventory(string adbDeviceId)
    {
        var map = new Dictionary<string, UserAppProfile>(StringComparer.OrdinalIgnoreCase);
        var dumpCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The path and installer maps are also used as package sources below, so a package found
        // only by those listings is still profiled.
        var pathMap = GetUserPackagePaths(adbDeviceId);
        var installerMap = GetInstallSources(adbDeviceId);
        HashSet<string> enabledNotificationListeners = GetEnabledPackagesFromSetting(adbDeviceId, "enabled_notification_listeners");
        HashSet<string> enabledAccessibilityServices = GetEnabledPackagesFromSetting(adbDeviceId, "enabled_accessibility_services");
        // A case-insensitive union, so the same package from several listing commands is profiled
        // once.
        var packages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var package in GetUserPackagesRobust(adbDeviceId))
        {
            if (!string.IsNullOrWhiteSpace(package))
            {
                packages.Add(package);
            }
        }

        foreach (var package in GetPackagesFromCmd(adbDeviceId))
        {
            if (!string.IsNullOrWhiteSpace(package))
            {
                packages.Add(package);
            }
        }

        foreach (var package in pathMap.Keys)
        {
            if (!string.IsNullOrWhiteSpace(package))
            {
                packages.Add(package);
            }
        }

        foreach (var package in installerMap.Keys)
        {
            if (!string.IsNullOrWhiteSpace(package))
            {
                packages.Add(package);
            }
        }

        // Protected packages are skipped before dumping, so they get no profile and no cached
        // dump.
        foreach (var package in packages)
        {
            if (string.IsNullOrWhiteSpace(package) || IsProtectedPackage(package))
            {
                continue;
            }

            // The package name is passed through QuoteShellArgument, which leaves plain dotted
            // names unquoted.
            var dump = RunDeviceAdb(adbDeviceId, "shell dumpsys package " + QuoteShellArgument(package));
            dumpCache[package] = dump;
            var pathValue = pathMap.TryGetValue(package, out var mappedPath) ? mappedPath : null;
            var installerValue = installerMap.TryGetValue(package, out var mappedInstaller) ? mappedInstaller : null;
            var profile = new UserAppProfile
            {
                PackageName = package,
                ApkPath = pathValue,
                Installer = installerValue
            };

            // The order matters: Signals must be set before BuildAdwareAnalysis, and both before
            // BuildRiskAnalysis, because each one reads the previous.
            profile.AppName = ExtractAppNameFromDump(dump, package);
            profile.HasLauncher = HasLauncherEntry(dump);
            // Empty install times become null, so WasRecentlyInstalled sees no date rather than an
            // empty string.
            profile.FirstInstallTime = EmptyToNull(ExtractInstallTime(dump, "firstInstallTime="));
            profile.LastUpdateTime = EmptyToNull(ExtractInstallTime(dump, "lastUpdateTime="));
            profile.Signals = BuildUserAppSignals(package, dump, profile.HasLauncher, enabledNotificationListeners, enabledAccessibilityServices);
            profile.AdwareAnalysis = BuildAdwareAnalysis(profile);
            profile.RiskAnalysis = BuildRiskAnalysis(profile);
            // The label falls back to the package name after the analyses, so the utility-name
            // checks there saw the label taken from the dump.
            if (string.IsNullOrWhiteSpace(profile.AppName))
            {
                profile.AppName = package;
            }

            map[package] = profile;
        }

        // Replaces the cache rather than merging, so a package removed since the last scan no
        // longer has a dump.
        _inventoryDumpCache = dumpCache;

        // Sorted by label and then package name, which sets the order ScanDevice walks in.
        return map.Values
            .OrderBy(x => x.AppName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.PackageName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Lists third-party packages through the cmd package form of the listing.
    /// </summary>
    private List<string> GetPackagesFromCmd(string adbDeviceId)
    {
        return ParsePackageListOutput(RunDeviceAdb(adbDeviceId, "shell cmd package list packages -3"));
    }

    private List<string> GetPackagesFromCommand(string adbDeviceId, string command)
    {
        return ParsePackageListOutput(RunDeviceAdb(adbDeviceId, command));
    }

    /// <summary>
    /// Keeps only lines starting with package: and strips that tag. Example: the line
    /// package:com.example.app becomes com.example.app, while error text yields nothing.
    /// </summary>
    private static List<string> ParsePackageListOutput(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return new List<string>();
        }

        return output
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.StartsWith("package:", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Replace("package:", string.Empty).Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Maps package names to APK paths from four overlapping -f listings. A later line for the same
    /// package overwrites the earlier path.
    /// </summary>
    private Dictionary<string, string> GetUserPackagePaths(string adbDeviceId)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var output = string.Join(
            Environment.NewLine,
            RunDeviceAdb(adbDeviceId, "shell pm list packages -f -3"),
            RunDeviceAdb(adbDeviceId, "shell pm list packages -f -u -3"),
            RunDeviceAdb(adbDeviceId, "shell pm list packages -f --user 0 -3"),
            RunDeviceAdb(adbDeviceId, "shell cmd package list packages -f --user 0 -3"));

        foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!line.StartsWith("package:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var content = line.Substring("package:".Length).Trim();
            // Splits on the last equals sign, so a path that contains = stays whole. Example:
            // /data/app/x=y/base.apk=com.example gives the path /data/app/x=y/base.apk and the
            // package com.example.
            var splitIndex = content.LastIndexOf('=');
            // Lines with no equals sign, or with nothing before or after it, are skipped.
            if (splitIndex <= 0 || splitIndex >= content.Length - 1)
            {
                continue;
            }

            var apkPath = content.Substring(0, splitIndex).Trim();
            var package = content.Substring(splitIndex + 1).Trim();
            // Packages whose APK lies under a system partition are dropped even though they appear
            // in a third-party listing.
            if (string.IsNullOrWhiteSpace(package) || IsLikelySystemPackagePath(apkPath))
            {
                continue;
            }

            map[package] = apkPath;
        }

        return map;
    }

    /// <summary>
    /// Looks for launcher or home intent categories anywhere in the dump text.
    /// </summary>
    private bool HasLauncherEntry(string dump)
    {
        if (string.IsNullOrWhiteSpace(dump))
        {
            return false;
        }

        var lower = dump.ToLowerInvariant();
        return lower.Contains("android.intent.category.launcher") ||
               lower.Contains("android.intent.category.home");
    }

    /// <summary>
    /// Returns the value after the first line that contains the prefix. Parseable values are
    /// reformatted as yyyy-MM-dd HH:mm:ss zzz, and unparseable ones are returned as they are. An
    /// empty value after the prefix ends the search with an empty string.
    /// </summary>
    private string ExtractInstallTime(string dump, string prefix)
    {
        if (string.IsNullOrWhiteSpace(dump) || string.IsNullOrWhiteSpace(prefix))
        {
            return string.Empty;
        }

        var lines = dump.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            var index = line.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                var raw = line.Substring(index + prefix.Length).Trim();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return string.Empty;
                }

                // The invariant culture is tried first and the current culture second. A value
                // without an offset gets the local offset, as DateTimeOffset.TryParse does.
                if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsedInvariant) ||
                    DateTimeOffset.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out parsedInvariant))
                {
                    return parsedInvariant.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
                }

                return raw;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads only from the cache filled by the latest inventory run. It never calls the device, so
    /// a package that was not dumped yields an empty string.
    /// </summary>
    private string GetPackageDump(UserAppProfile appProfile)
    {
        if (appProfile == null || string.IsNullOrWhiteSpace(appProfile.PackageName))
        {
            return string.Empty;
        }

        return _inventoryDumpCache.TryGetValue(appProfile.PackageName, out var cached)
            ? cached
            : string.Empty;
    }

    /// <summary>
    /// Turns whitespace and empty strings into null, so optional fields hold either a value or
    /// nothing.
    /// </summary>
    private static string? EmptyToNull(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// With no dump, only the launcher flag and the two setting-based flags are filled. Those flags
    /// are true or null, so null means unknown rather than no.
    /// </summary>
    private UserAppSignals BuildUserAppSignals(string package, string dump, bool hasLauncher, HashSet<string> enabledNotificationListeners, HashSet<string> enabledAccessibilityServices)
    {
        var signals = new UserAppSignals();
        if (string.IsNullOrWhiteSpace(dump))
        {
            signals.HasLauncher = hasLauncher;
            signals.HasAccessibilityService = enabledAccessibilityServices.Contains(package) ? true : (bool?)null;
            signals.HasNotificationListener = enabledNotificationListeners.Contains(package) ? true : (bool?)null;
            return signals;
        }

        var lowerDump = dump.ToLowerInvariant();
        // Unlike AnalyzePackage, this flag merges declared and active services into one value.
        var hasAccessibilityService = lowerDump.Contains("bind_accessibility_service") || lowerDump.Contains("accessibilityservice");
        var hasNotificationListener = lowerDump.Contains("bind_notification_listener_service") || lowerDump.Contains("notificationlistenerservice");
        var hasBoot = lowerDump.Contains("receive_boot_completed") || lowerDump.Contains("boot_completed") || lowerDump.Contains("quickboot_poweron") || lowerDump.Contains("locked_boot_completed") || lowerDump.Contains("user_present");
        var exportedCount = CountOccurrences(lowerDump, " exported=true");

        signals.HasOverlayPermission = lowerDump.Contains("system_alert_window");
        signals.HasAccessibilityService = enabledAccessibilityServices.Contains(package) || hasAccessibilityService;
        signals.HasNotificationListener = enabledNotificationListeners.Contains(package) || hasNotificationListener;
        signals.HasBootReceiver = hasBoot;
        signals.HasLauncher = hasLauncher;
        signals.CanQueryAllPackages = lowerDump.Contains("query_all_packages");
        signals.CanInstallPackages = lowerDump.Contains("request_install_packages");
        signals.CanDeletePackages = lowerDump.Contains("delete_packages");
        // This check also accepts foreground_service, which AnalyzePackage's foreground flag does
        // not look for.
        signals.HasForegroundServiceLikeSignals = lowerDump.Contains("foreground service") || lowerDump.Contains("foreground_service") || lowerDump.Contains("startforeground");
        signals.ExportedComponentCount = exportedCount;
        signals.SuspiciousPermissionHints = BuildSuspiciousPermissionHints(lowerDump);

        return signals;
    }

    /// <summary>
    /// Collects permission labels for the markers present in the dump. Both foreground markers map
    /// to the same label, and Distinct keeps one copy.
    /// </summary>
    private List<string> BuildSuspiciousPermissionHints(string lowerDump)
    {
        var hints = new List<string>();
        if (string.IsNullOrWhiteSpace(lowerDump))
        {
            return hints;
        }

        AddPermissionHint(hints, lowerDump, "system_alert_window", "SYSTEM_ALERT_WINDOW");
        AddPermissionHint(hints, lowerDump, "bind_accessibility_service", "BIND_ACCESSIBILITY_SERVICE");
        AddPermissionHint(hints, lowerDump, "bind_notification_listener_service", "BIND_NOTIFICATION_LISTENER_SERVICE");
        AddPermissionHint(hints, lowerDump, "request_install_packages", "REQUEST_INSTALL_PACKAGES");
        AddPermissionHint(hints, lowerDump, "delete_packages", "DELETE_PACKAGES");
        AddPermissionHint(hints, lowerDump, "query_all_packages", "QUERY_ALL_PACKAGES");
        AddPermissionHint(hints, lowerDump, "receive_boot_completed", "RECEIVE_BOOT_COMPLETED");
        AddPermissionHint(hints, lowerDump, "foreground service", "FOREGROUND_SERVICE");
        AddPermissionHint(hints, lowerDump, "foreground_service", "FOREGROUND_SERVICE");

        return hints.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Adds the label once per call when the marker occurs as a substring.
    /// </summary>
    private void AddPermissionHint(List<string> hints, string lowerDump, string marker, string hint)
    {
        if (lowerDump.Contains(marker))
        {
            hints.Add(hint);
        }
    }

    /// <summary>
    /// Returns an empty, unsuspected result when the profile or its signals are missing. Otherwise
    /// each of six rules that fires adds one reason, and any reason sets IsAdwareSuspected.
    /// </summary>
    private AdwareAnalysisResult BuildAdwareAnalysis(UserAppProfile profile)
    {
        var result = new AdwareAnalysisResult();
        var signals = profile?.Signals;
        if (profile == null || signals == null)
        {
            return result;
        }

        // Either the signal or the profile flag counts as a launcher entry.
        var launcher = signals.HasLauncher == true || profile.HasLauncher;
        var overlay = signals.HasOverlayPermission == true;
        var accessibility = signals.HasAccessibilityService == true;
        var notificationListener = signals.HasNotificationListener == true;
        var boot = signals.HasBootReceiver == true;
        var foregroundLike = signals.HasForegroundServiceLikeSignals == true;
        var unknownInstaller = IsUnknownInstaller(profile.Installer);
        var recentlyInstalled = WasRecentlyInstalled(profile.FirstInstallTime);
        var nameLooksUtility = LooksLikeUtilityStyleApp(profile.AppName, profile.PackageName);
        var hasSuspiciousPermissions = signals.SuspiciousPermissionHints != null && signals.SuspiciousPermissionHints.Count > 0;

        if (overlay && launcher)
        {
            result.AdwareReason.Add("Overlay + launcher birlikte gorunuyor");
        }

        if (accessibility && launcher)
        {
            result.AdwareReason.Add("Accessibility servisi olan launcher app");
        }

        if (notificationListener && nameLooksUtility)
        {
            result.AdwareReason.Add("Utility benzeri app bildirim akisina mudahil");
        }

        if (!launcher && (foregroundLike || boot))
        {
            result.AdwareReason.Add("Launcher olmadan arka planda calisabilecek sinyal var");
        }

        // An unknown installer is only reported together with a recent install, permission hints,
        // overlay or a notification listener.
        if (unknownInstaller && (recentlyInstalled || hasSuspiciousPermissions || overlay || notificationListener))
        {
            result.AdwareReason.Add("Bilinmeyen kaynak + davranis sinyali kombinasyonu");
        }

        if (recentlyInstalled && unknownInstaller && nameLooksUtility)
        {
            result.AdwareReason.Add("Sonradan yuklenmis utility benzeri app");
        }

        // Set from the raw count before de-duplication. Every rule adds a different text, so the
        // count is the same either way.
        result.IsAdwareSuspected = result.AdwareReason.Count > 0;
        result.AdwareReason = result.AdwareReason.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return result;
    }

    /// <summary>
    /// Judged on the normalized label. Empty input, the unknown-or-ADB label, the package-installer
    /// label (through its kaynak word) and anything containing adb count as unknown. Example:
    /// com.android.vending maps to a store label and is known.
    /// </summary>
    private bool IsUnknownInstaller(string? installer)
    {
        if (string.IsNullOrWhiteSpace(installer))
        {
            return true;
        }

        var normalized = NormalizeInstallSource(installer);
        return normalized.IndexOf("Belirsiz", StringComparison.OrdinalIgnoreCase) >= 0 ||
               normalized.IndexOf("kaynak", StringComparison.OrdinalIgnoreCase) >= 0 ||
               normalized.IndexOf("packageinstaller", StringComparison.OrdinalIgnoreCase) >= 0 ||
               normalized.IndexOf("adb", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// True when the parsed first-install time falls within the last 30 days of local now. Missing
    /// or unparseable times count as not recent.
    /// </summary>
    private bool WasRecentlyInstalled(string? firstInstallTime)
    {
        if (string.IsNullOrWhiteSpace(firstInstallTime))
        {
            return false;
        }

        if (!DateTimeOffset.TryParse(firstInstallTime, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed) &&
            !DateTimeOffset.TryParse(firstInstallTime, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out parsed))
        {
            return false;
        }

        // The comparison uses the parsed offset, so times written in another zone still compare
        // correctly.
        return parsed >= DateTimeOffset.Now.AddDays(-30);
    }

    /// <summary>
    /// Label and package name are searched together. Broad words such as manager, master and viewer
    /// match many ordinary apps.
    /// </summary>
    private bool LooksLikeUtilityStyleApp(string? appName, string packageName)
    {
        var combined = (appName + " " + packageName).ToLowerInvariant();
        // If both parts are empty, the joined text is a single space and the method returns false.
        if (string.IsNullOrWhiteSpace(combined))
        {
            return false;
        }

        return combined.Contains("clean") ||
               combined.Contains("cleaner") ||
               combined.Contains("booster") ||
               combined.Contains("magnifier") ||
               combined.Contains("calculator") ||
               combined.Contains("security") ||
               combined.Contains("guard") ||
               combined.Contains("vpn") ||
               combined.Contains("viewer") ||
               combined.Contains("manager") ||
               combined.Contains("optimizer") ||
               combined.Contains("scrub") ||
               combined.Contains("master");
    }

    /// <summary>
    /// Assigns one risk class from an ordered ladder where the first matching rule wins. It then
    /// appends shared tag reasons and hint labels, and derives a confidence level from the count of
    /// strong signals and reasons.
    /// </summary>
    private RiskAnalysisResult BuildRiskAnalysis(UserAppProfile profile)
    {
        var result = new RiskAnalysisResult();
        var signals = profile?.Signals;
        var adware = profile?.AdwareAnalysis;
        if (profile == null || signals == null)
        {
            return result;
        }

        var reasons = new List<string>();
        var overlay = signals.HasOverlayPermission == true;
        var accessibility = signals.HasAccessibilityService == true;
        var notificationListener = signals.HasNotificationListener == true;
        var boot = signals.HasBootReceiver == true;
        var foregroundLike = signals.HasForegroundServiceLikeSignals == true;
        var unknownInstaller = IsUnknownInstaller(profile.Installer);
        var utilityName = LooksLikeUtilityStyleApp(profile.AppName, profile.PackageName);
        var suspiciousMetadata = ContainsKeyword(profile.PackageName ?? string.Empty) || HasSuspiciousDisplayName(profile.AppName ?? string.Empty);
        var exportedCount = signals.ExportedComponentCount ?? 0;
        var suspiciousPermissionCount = signals.SuspiciousPermissionHints?.Count ?? 0;

        // Overlay with a launcher entry outranks every other class. An app with both overlay and
        // accessibility is still OverlayAbuse.
        if (overlay && (signals.HasLauncher == true || profile.HasLauncher))
        {
            result.RiskClass = "OverlayAbuse";
            reasons.Add("overlay izni + launcher");
        }
        else if (accessibility && (signals.HasLauncher == true || profile.HasLauncher))
        {
            result.RiskClass = "AccessibilityAbuse";
            reasons.Add("accessibility servisi + launcher");
        }
        else if (notificationListener && utilityName)
        {
            result.RiskClass = "NotificationAbuse";
            reasons.Add("notification listener + utility benzeri isim");
        }
        else if (utilityName && adware?.IsAdwareSuspected == true)
        {
            result.RiskClass = "FakeUtility";
            reasons.Add("utility benzeri isim + adware supheleri");
        }
        else if (unknownInstaller && (suspiciousMetadata || boot || foregroundLike || suspiciousPermissionCount > 0))
        {
            result.RiskClass = "SuspiciousSideload";
            reasons.Add("bilinmeyen installer");
        }
        else if (adware?.IsAdwareSuspected == true)
        {
            result.RiskClass = "Adware";
            // Only the first two adware reasons are taken here, but all of them are appended again
            // below and Distinct then removes the repeats.
            reasons.AddRange(adware.AdwareReason.Take(2));
        }
        else if (unknownInstaller || suspiciousMetadata || exportedCount > 5 || suspiciousPermissionCount > 0)
        {
            // LowConcern catches weaker cues. More than five exported components is enough for it.
            result.RiskClass = "LowConcern";
        }
        else
        {
            result.RiskClass = "CleanLike";
        }

        // These tags are added whatever the class, but only when that exact text is not already
        // present.
        if (unknownInstaller && !reasons.Contains("bilinmeyen installer", StringComparer.OrdinalIgnoreCase))
        {
            reasons.Add("bilinmeyen installer");
        }

        if (utilityName && !reasons.Contains("utility benzeri isim", StringComparer.OrdinalIgnoreCase))
        {
            reasons.Add("utility benzeri isim");
        }

        if (suspiciousMetadata && !reasons.Contains("şüpheli isim/paket", StringComparer.OrdinalIgnoreCase))
        {
            reasons.Add("şüpheli isim/paket");
        }

        if (overlay && !reasons.Contains("overlay izni", StringComparer.OrdinalIgnoreCase))
        {
            reasons.Add("overlay izni");
        }

        if (accessibility && !reasons.Contains("accessibility servisi", StringComparer.OrdinalIgnoreCase))
        {
            reasons.Add("accessibility servisi");
        }

        if (notificationListener && !reasons.Contains("notification listener", StringComparer.OrdinalIgnoreCase))
        {
            reasons.Add("notification listener");
        }

        if (boot && !reasons.Contains("boot receiver", StringComparer.OrdinalIgnoreCase))
        {
            reasons.Add("boot receiver");
        }

        if (adware?.IsAdwareSuspected == true)
        {
            reasons.AddRange(adware.AdwareReason);
        }

        if (suspiciousPermissionCount > 0)
        {
            // At most three permission hints are appended, in the order
            // BuildSuspiciousPermissionHints produced them.
            reasons.AddRange((signals.SuspiciousPermissionHints ?? new List<string>()).Take(3));
        }

        result.Reasons = reasons.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Confidence depends on the final, de-duplicated reason count.
        result.Confidence = DetermineRiskConfidence(result.RiskClass, result.Reasons.Count, overlay, accessibility, notificationListener, unknownInstaller, adware?.IsAdwareSuspected ?? false);
        return result;
    }

    /// <summary>
    /// CleanLike is always Low. Otherwise three strong signals or four reasons give High, and two
    /// of either give Medium. Example: overlay plus an unknown installer, with three reasons, gives
    /// Medium.
    /// </summary>
    private string DetermineRiskConfidence(string riskClass, int reasonCount, bool hasOverlay, bool hasAccessibility, bool hasNotificationListener, bool unknownInstaller, bool adwareSuspected)
    {
        if (riskClass == "CleanLike")
        {
            return "Low";
        }

        var strongSignals = CountTrue(hasOverlay, hasAccessibility, hasNotificationListener, unknownInstaller, adwareSuspected);
        if (strongSignals >= 3 || reasonCount >= 4)
        {
            return "High";
        }

        if (strongSignals >= 2 || reasonCount >= 2)
        {
            return "Medium";
        }

        return "Low";
    }

    /// <summary>
    /// Maps a score to 0, 1 or 2 so that high-band results sort first.
    /// </summary>
    private int GetRiskSortOrder(int score)
    {
        if (score >= HighRiskThreshold)
        {
            return 0;
        }

        if (score >= MediumRiskThreshold)
        {
            return 1;
        }

        return 2;
    }

    /// <summary>
    /// Returns the Turkish band label used as the first reason of each result.
    /// </summary>
    private string GetRiskLevelLabel(int score)
    {
        if (score >= HighRiskThreshold)
        {
            return "Riskli";
        }

        if (score >= MediumRiskThreshold)
        {
            return "Orta Risk";
        }

        if (score >= ReportThreshold)
        {
            return "Düşük Risk";
        }

        return "Risk Yok";
    }

    /// <summary>
    /// With userOnly set, the listing is limited to third-party packages through -3. The parsing
    /// matches ParsePackageListOutput.
    /// </summary>
    private List<string> GetPackages(string adbDeviceId, bool userOnly)
    {
        var command = userOnly ? "shell pm list packages -3" : "shell pm list packages";
        var output = RunDeviceAdb(adbDeviceId, command);
        return output
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.StartsWith("package:", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Replace("package:", string.Empty).Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds the widest user-package set: seven plain listings with and without user 0 and
    /// uninstalled entries, plus the four path listings with system-partition paths filtered out.
    /// </summary>
    private List<string> GetUserPackagesRobust(string adbDeviceId)
    {
        var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var package in GetPackages(adbDeviceId, true))
        {
            if (!string.IsNullOrWhiteSpace(package))
            {
                all.Add(package);
            }
        }

        foreach (var package in GetPackagesFromCmd(adbDeviceId))
        {
            if (!string.IsNullOrWhiteSpace(package))
            {
                all.Add(package);
            }
        }

        foreach (var package in GetPackagesFromCommand(adbDeviceId, "shell pm list packages --user 0 -3"))
        {
            if (!string.IsNullOrWhiteSpace(package))
            {
                all.Add(package);
            }
        }

        foreach (var package in GetPackagesFromCommand(adbDeviceId, "shell pm list packages -u -3"))
        {
            if (!string.IsNullOrWhiteSpace(package))
            {
                all.Add(package);
            }
        }

        foreach (var package in GetPackagesFromCommand(adbDeviceId, "shell pm list packages --user 0 -u -3"))
        {
            if (!string.IsNullOrWhiteSpace(package))
            {
                all.Add(package);
            }
        }

        foreach (var package in GetPackagesFromCommand(adbDeviceId, "shell cmd package list packages --user 0 -3"))
        {
            if (!string.IsNullOrWhiteSpace(package))
            {
                all.Add(package);
            }
        }

        foreach (var package in GetPackagesFromCommand(adbDeviceId, "shell cmd package list packages --user 0 -u -3"))
        {
            if (!string.IsNullOrWhiteSpace(package))
            {
                all.Add(package);
            }
        }

        // Path listings add packages that plain listings may miss, and the same system-path filter
        // as GetUserPackagePaths applies.
        var allOutput = string.Join(
            Environment.NewLine,
            RunDeviceAdb(adbDeviceId, "shell pm list packages -f -3"),
            RunDeviceAdb(adbDeviceId, "shell pm list packages -f -u -3"),
            RunDeviceAdb(adbDeviceId, "shell pm list packages -f --user 0 -3"),
            RunDeviceAdb(adbDeviceId, "shell cmd package list packages -f --user 0 -3"));
        foreach (var line in allOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!line.StartsWith("package:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var content = line.Substring("package:".Length).Trim();
            var index = content.LastIndexOf('=');
            if (index <= 0 || index >= content.Length - 1)
            {
                continue;
            }

            var apkPath = content.Substring(0, index).Trim();
            var package = content.Substring(index + 1).Trim();
            if (!string.IsNullOrWhiteSpace(package) && !IsLikelySystemPackagePath(apkPath))
            {
                all.Add(package);
            }
        }

        return all.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Paths are lowercased and slashes normalized before testing six system partition prefixes. An
    /// empty path does not count as a system path.
    /// </summary>
    private bool IsLikelySystemPackagePath(string apkPath)
    {
        if (string.IsNullOrWhiteSpace(apkPath))
        {
            return false;
        }

        var normalized = apkPath.Replace('\\', '/').Trim().ToLowerInvariant();
        return normalized.StartsWith("/system/") ||
               normalized.StartsWith("/product/") ||
               normalized.StartsWith("/vendor/") ||
               normalized.StartsWith("/system_ext/") ||
               normalized.StartsWith("/apex/") ||
               normalized.StartsWith("/odm/");
    }

    /// <summary>
    /// Maps each package to its raw installer from three overlapping -i listings. Example:
    /// package:com.example  installer=com.android.vending maps com.example to that installer. A
    /// later line for the same package overwrites the earlier one.
    /// </summary>
    private Dictionary<string, string> GetInstallSources(string adbDeviceId)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lines = string.Join(Environment.NewLine,
            RunDeviceAdb(adbDeviceId, "shell pm list packages -3 -i"),
            RunDeviceAdb(adbDeviceId, "shell pm list packages --user 0 -3 -i"),
            RunDeviceAdb(adbDeviceId, "shell cmd package list packages --user 0 -3 -i"));

        foreach (var raw in lines.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!raw.StartsWith("package:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var line = raw.Substring("package:".Length).Trim();
            const string installerToken = " installer=";
            var idx = line.IndexOf(installerToken, StringComparison.OrdinalIgnoreCase);
            // Without an installer token the whole line is taken as the package with an empty
            // installer, which the sideload rules treat as sideloaded.
            if (idx < 0)
            {
                result[line] = string.Empty;
                continue;
            }

            var package = line.Substring(0, idx).Trim();
            var installer = line.Substring(idx + installerToken.Length).Trim();
            result[package] = installer;
        }

        return result;
    }

    /// <summary>
    /// Resolves the activity that handles the home intent, taken to be the default launcher.
    /// </summary>
    private string GetDefaultLauncherPackage(string adbDeviceId)
    {
        return ResolveActivityPackage(
            adbDeviceId,
            "shell cmd package resolve-activity --brief -a android.intent.action.MAIN -c android.intent.category.HOME");
    }

    /// <summary>
    /// Tries a browsable web view intent first and falls back to a plain view intent for the same
    /// link when the first gives no package.
    /// </summary>
    private string GetDefaultBrowserPackage(string adbDeviceId)
    {
        var browser = ResolveActivityPackage(
            adbDeviceId,
            "shell cmd package resolve-activity --brief -a android.intent.action.VIEW -c android.intent.category.BROWSABLE -d https://www.google.com");

        if (!string.IsNullOrWhiteSpace(browser))
        {
            return browser;
        }

        return ResolveActivityPackage(
            adbDeviceId,
            "shell cmd package resolve-activity --brief -a android.intent.action.VIEW -d https://www.google.com");
    }

    /// <summary>
    /// Scans output and error text from the last line backwards and takes the part before the first
    /// slash on the first line that has one. A result of android is returned as empty, meaning no
    /// single default.
    /// </summary>
    private string ResolveActivityPackage(string adbDeviceId, string command)
    {
        var result = RunDeviceAdbDetailed(adbDeviceId, command);
        var lines = (result.Output + Environment.NewLine + result.Error).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i].Trim();
            if (string.IsNullOrWhiteSpace(line) || !line.Contains("/"))
            {
                continue;
            }

            var slashIndex = line.IndexOf('/');
            var package = line.Substring(0, slashIndex).Trim();
            if (!string.IsNullOrWhiteSpace(package))
            {
                return string.Equals(package, "android", StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : package;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads a colon-separated secure setting and keeps the package part of each component.
    /// Example: com.a/com.a.Svc:com.b/.Other gives com.a and com.b. An empty output or null gives
    /// an empty set.
    /// </summary>
    private HashSet<string> GetEnabledPackagesFromSetting(string adbDeviceId, string settingName)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = RunDeviceAdb(adbDeviceId, "shell settings get secure " + settingName);
        if (string.IsNullOrWhiteSpace(output) || output.Trim().Equals("null", StringComparison.OrdinalIgnoreCase))
        {
            return result;
        }

        foreach (var item in output.Split(new[] { ':', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var clean = item.Trim();
            if (string.IsNullOrWhiteSpace(clean))
            {
                continue;
            }

            var slashIndex = clean.IndexOf('/');
            // An entry without a slash is kept only when it starts with com., so bare entries with
            // other prefixes are dropped.
            if (slashIndex > 0)
            {
                result.Add(clean.Substring(0, slashIndex));
            }
            else if (clean.StartsWith("com.", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(clean);
            }
        }

        return result;
    }

    /// <summary>
    /// Walks the notification dump line by line. A line must look like a promotional notification,
    /// its text together with the lines before and after must score at least 2, and the package
    /// named in that text must be an unprotected, non-excluded user app.
    /// </summary>
    private HashSet<string> GetNotificationSpamPackages(string adbDeviceId, HashSet<string> userPackageSet)
    {
        var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = RunDeviceAdb(adbDeviceId, "shell dumpsys notification --noredact");
        if (string.IsNullOrWhiteSpace(output))
        {
            return results;
        }

        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var lower = line.ToLowerInvariant();
            if (!LooksLikeNotificationAdLine(lower))
            {
                continue;
            }

            // The neighbouring lines are joined in because the package name and the notification
            // text are often printed on separate lines.
            var contextBefore = i > 0 ? lines[i - 1] : string.Empty;
            var contextAfter = i + 1 < lines.Length ? lines[i + 1] : string.Empty;
            var combinedContext = contextBefore + " " + line + " " + contextAfter;
            var combinedLower = combinedContext.ToLowerInvariant();
            // The line alone needs a score above zero, while the three-line window needs 2.
            // Negative words on a neighbouring line can pull a candidate below the bar.
            if (GetNotificationAdHintScore(combinedLower) < 2)
            {
                continue;
            }

            var package = ExtractPackageFromNotificationLine(combinedContext);
            if (string.IsNullOrWhiteSpace(package))
            {
                continue;
            }

            if (!userPackageSet.Contains(package) || IsProtectedPackage(package) || IsExcludedFromReport(package))
            {
                continue;
            }

            results.Add(package);
        }

        return results;
    }

    /// <summary>
    /// Tries pkg=, package= and pkg: in that order and returns the first name found that contains a
    /// dot. Example: text containing pkg=com.example.app|key yields com.example.app.
    /// </summary>
    private string ExtractPackageFromNotificationLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return string.Empty;
        }

        var lower = line.ToLowerInvariant();
        foreach (var key in new[] { "pkg=", "package=", "pkg:" })
        {
            var index = lower.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                continue;
            }

            var start = index + key.Length;
            if (start >= line.Length)
            {
                continue;
            }

            var raw = line.Substring(start).Trim();
            // The name ends at the first character that is not a letter, digit, dot, underscore or
            // hyphen.
            var package = new string(raw.TakeWhile(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-').ToArray());
            if (!string.IsNullOrWhiteSpace(package) && package.Contains("."))
            {
                return package;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Needs a package or record marker, a notification text marker and a positive ad score. All
    /// three are checked on the single line.
    /// </summary>
    private bool LooksLikeNotificationAdLine(string lowerText)
    {
        if (string.IsNullOrWhiteSpace(lowerText))
        {
            return false;
        }

        var hasNotificationMarker = lowerText.Contains("pkg=") ||
                                    lowerText.Contains("package=") ||
                                    lowerText.Contains("pkg:") ||
                                    lowerText.Contains("statusbarnotification") ||
                                    lowerText.Contains("notificationrecord");

        if (!hasNotificationMarker)
        {
            return false;
        }

        var notificationContextMarker = lowerText.Contains("notification") ||
                                        lowerText.Contains("ticker") ||
                                        lowerText.Contains("android.title") ||
                                        lowerText.Contains("android.text");

        if (!notificationContextMarker)
        {
            return false;
        }

        return GetNotificationAdHintScore(lowerText) > 0;
    }

    /// <summary>
    /// Adds one point for each Turkish or English promotional keyword and each commercial word
    /// found, and subtracts one for each system-like word. Example: bonus offer gives 2, and adding
    /// battery brings it down to 1.
    /// </summary>
    private int GetNotificationAdHintScore(string lowerText)
    {
        if (string.IsNullOrWhiteSpace(lowerText))
        {
            return 0;
        }

        var score = 0;
        foreach (var keyword in notificationAdKeywords)
        {
            if (lowerText.Contains(keyword))
            {
                score++;
            }
        }

        // Each word counts once however often it appears. Short words such as win, tap and open
        // also match inside longer words.
        var commercialSignals = new[] { "install", "download", "open", "reward", "bonus", "promo", "promotion", "casino", "bet", "win", "gift", "coupon", "discount", "sale", "deal", "offer", "earning", "earn money", "click", "tap", "unlock", "limited time", "urgent" };
        foreach (var signal in commercialSignals)
        {
            if (lowerText.Contains(signal))
            {
                score++;
            }
        }

        var strongNegativeSignals = new[] { "usb", "charging", "battery", "bluetooth", "wifi", "systemui", "android.systemui", "download complete", "screenshot", "media session", "foreground service" };
        foreach (var negative in strongNegativeSignals)
        {
            if (lowerText.Contains(negative))
            {
                score--;
            }
        }

        return score;
    }

    /// <summary>
    /// Creates the device's set on first use and then always returns the same instance, so callers
    /// that add to it change what later scans skip.
    /// </summary>
    private HashSet<string> GetCleanSet(string deviceId)
    {
        if (!cleanedByDevice.ContainsKey(deviceId))
        {
            cleanedByDevice[deviceId] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        return cleanedByDevice[deviceId];
    }

    /// <summary>
    /// Callers pass a non-null name. Each keyword is tested as a substring of the lowercased name.
    /// </summary>
    private bool ContainsKeyword(string package)
    {
        var lowered = package.ToLowerInvariant();
        return suspiciousKeywords.Any(k => lowered.Contains(k));
    }

    /// <summary>
    /// A package matches when it equals an entry, starts with the entry followed by a dot, or
    /// contains it. Example: com.block.juggle.pro matches com.block.juggle.
    /// </summary>
    private bool MatchesCleanerDatabase(string package)
    {
        if (string.IsNullOrWhiteSpace(package))
        {
            return false;
        }

        var normalized = package.Trim().ToLowerInvariant();
        foreach (var entry in cleanerPackagePatterns)
        {
            var candidate = entry.ToLowerInvariant();
            if (normalized.Equals(candidate, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalized.StartsWith(candidate + ".", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalized.Contains(candidate))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Empty labels never match. Otherwise any keyword found as a substring of the trimmed,
    /// lowercased label is a match.
    /// </summary>
    private bool HasSuspiciousDisplayName(string appName)
    {
        if (string.IsNullOrWhiteSpace(appName))
        {
            return false;
        }

        var normalized = appName.Trim().ToLowerInvariant();
        return suspiciousDisplayNameKeywords.Any(keyword => normalized.Contains(keyword));
    }

    /// <summary>
    /// Returns the value of the first application-label line. If a language-tagged
    /// application-label- line comes first, its value after the colon is returned instead. The
    /// package name is returned when the dump is empty or has no label line.
    /// </summary>
    private string ExtractAppNameFromDump(string dump, string package)
    {
        if (string.IsNullOrWhiteSpace(dump))
        {
            return package ?? string.Empty;
        }

        var lines = dump.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("application-label:", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.Substring("application-label:".Length).Trim().Trim('"');
            }

            if (trimmed.StartsWith("application-label-", StringComparison.OrdinalIgnoreCase))
            {
                // A tagged line is used only when something follows its colon. Otherwise the
                // search moves on to the next line.
                var colon = trimmed.IndexOf(':');
                if (colon > 0 && colon + 1 < trimmed.Length)
                {
                    return trimmed.Substring(colon + 1).Trim().Trim('"');
                }
            }
        }

        return package ?? string.Empty;
    }

    /// <summary>
    /// Counts non-overlapping, case-insensitive matches by jumping past each one. Example: the text
    /// exported=true twice with leading spaces counts 2.
    /// </summary>
    private int CountOccurrences(string text, string value)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        var count = 0;
        var index = 0;
        while (index >= 0 && index < text.Length)
        {
            index = text.IndexOf(value, index, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                break;
            }

            count++;
            index += value.Length;
        }

        return count;
    }

    /// <summary>
    /// Returns how many of the given flags are true, or 0 when none are given.
    /// </summary>
    private int CountTrue(params bool[] values)
    {
        if (values == null || values.Length == 0)
        {
            return 0;
        }

        return values.Count(x => x);
    }

    /// <summary>
    /// A package is protected by a vendor prefix or by an exact match in the trusted browser or
    /// launcher lists.
    /// </summary>
    private bool IsProtectedPackage(string package)
    {
        if (string.IsNullOrWhiteSpace(package))
        {
            return false;
        }

        var lowered = package.ToLowerInvariant();
        if (protectedPrefixes.Any(prefix => lowered.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (trustedBrowsers.Any(x => x.Equals(lowered, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (trustedLaunchers.Any(x => x.Equals(lowered, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true to block a removal. Blank names, a default launcher or browser without an
    /// adware or cleaner flag, and a fixed list of core platform packages are all blocked.
    /// </summary>
    private bool IsProtectedCleanupTarget(string package, string defaultLauncher, string defaultBrowser)
    {
        if (string.IsNullOrWhiteSpace(package))
        {
            return true;
        }

        var lowered = package.Trim().ToLowerInvariant();
        // Any one of these flags removes the default-app shield, so a flagged default launcher or
        // browser can be removed.
        var hasKnownAdwareOrCleaner = knownAdware.Any(x => lowered.Contains(x.ToLowerInvariant())) ||
                                      IsAggressiveAdPackage(package) ||
                                      ContainsKeyword(package) ||
                                      MatchesCleanerDatabase(package);

        if (!string.IsNullOrWhiteSpace(defaultLauncher) &&
            string.Equals(package, defaultLauncher, StringComparison.OrdinalIgnoreCase) &&
            !hasKnownAdwareOrCleaner)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(defaultBrowser) &&
            string.Equals(package, defaultBrowser, StringComparison.OrdinalIgnoreCase) &&
            !hasKnownAdwareOrCleaner)
        {
            return true;
        }

        return new[]
        {
            "android",
            "com.android.systemui",
            "com.google.android.gms",
            "com.google.android.gsf",
            "com.google.android.packageinstaller",
            "com.google.android.permissioncontroller",
            "com.google.android.providers.media.module",
            "com.samsung.android.knox.attestation",
            "com.samsung.klmsagent",
            "com.sec.android.app.launcher",
            "com.sec.android.app.samsungapps",
            "com.sec.android.provider.badge"
        }.Any(x => string.Equals(lowered, x, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when the package equals a non-empty default launcher or default browser, ignoring case.
    /// </summary>
    private bool IsCurrentDefaultApp(string package, string defaultLauncher, string defaultBrowser)
    {
        return !string.IsNullOrWhiteSpace(package) &&
               ((!string.IsNullOrWhiteSpace(defaultLauncher) && string.Equals(package, defaultLauncher, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(defaultBrowser) && string.Equals(package, defaultBrowser, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Runs all three clear commands one after another and ignores their results, because different
    /// devices support different forms.
    /// </summary>
    private void ClearPackageDefaults(string adbDeviceId, string package)
    {
        var quotedPackage = QuoteShellArgument(package);
        foreach (var command in new[]
        {
            "shell cmd package clear-default-apps --user 0 " + quotedPackage,
            "shell cmd package clear-preferred-activities " + quotedPackage,
            "shell pm clear-defaults " + quotedPackage
        })
        {
            RunDeviceAdbDetailed(adbDeviceId, command);
        }
    }

    /// <summary>
    /// A case-insensitive prefix test against the excluded list. Blank names are never excluded.
    /// </summary>
    private bool IsExcludedFromReport(string package)
    {
        if (string.IsNullOrWhiteSpace(package))
        {
            return false;
        }

        var lowered = package.ToLowerInvariant();
        return excludedReportPrefixes.Any(prefix => lowered.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any installer that is not a key of installerNameMap counts as sideloaded. Example:
    /// com.android.vending is not sideloaded, while an unfamiliar store package name is.
    /// </summary>
    private bool IsLikelySideloadSource(string? installer)
    {
        if (string.IsNullOrWhiteSpace(installer))
        {
            return true;
        }

        var normalized = installer.Trim().ToLowerInvariant();
        if (normalized == "null" || normalized == "adb")
        {
            return true;
        }

        if (normalized.Contains("packageinstaller"))
        {
            return true;
        }

        return !installerNameMap.ContainsKey(normalized);
    }

    /// <summary>
    /// Known store names get their label, package installers get an outside-source label, and any
    /// other installer is returned as it is.
    /// </summary>
    private string NormalizeInstallSource(string? installer)
    {
        if (string.IsNullOrWhiteSpace(installer))
        {
            return "Belirsiz / ADB";
        }

        var normalized = installer.Trim().ToLowerInvariant();
        if (installerNameMap.TryGetValue(normalized, out var value))
        {
            return value;
        }

        if (normalized.Contains("packageinstaller"))
        {
            return "Paket Yükleyici / Dış kaynak";
        }

        return installer;
    }

    /// <summary>
    /// Any one of the given signals, a keyword in the package name or a cleaner match is enough.
    /// </summary>
    private bool IsLikelySuspiciousDefaultLauncher(string package, bool isSideloaded, bool hasOverlay, bool hasAccessibility, bool hasNotificationService, bool hasAutoStart)
    {
        return isSideloaded || hasOverlay || hasAccessibility || hasNotificationService || hasAutoStart || ContainsKeyword(package) || MatchesCleanerDatabase(package);
    }

    /// <summary>
    /// The same rule as for launchers, using the active notification listener flag.
    /// </summary>
    private bool IsLikelySuspiciousDefaultBrowser(string package, bool isSideloaded, bool hasOverlay, bool hasNotificationListener, bool hasNotificationService, bool hasAutoStart)
    {
        return isSideloaded || hasOverlay || hasNotificationListener || hasNotificationService || hasAutoStart || ContainsKeyword(package) || MatchesCleanerDatabase(package);
    }

    /// <summary>
    /// Builds a Turkish sentence from ordered steps. Example: active permissions, default browser
    /// and score 90 give Önce yetkileri kapat. varsayılan tarayıcıyı değiştir, sonra kaldır.
    /// </summary>
    private string BuildSuggestedAction(string package, bool requiresPermissionCleanup, bool isDefaultLauncher, bool isDefaultBrowser, int riskScore)
    {
        var actions = new List<string>();
        if (requiresPermissionCleanup)
        {
            actions.Add("önce yetkileri kapat");
        }

        if (isDefaultLauncher)
        {
            actions.Add("varsayılan başlatıcıyı değiştir");
        }

        if (isDefaultBrowser)
        {
            actions.Add("varsayılan tarayıcıyı değiştir");
        }

        // Exactly one band step is always added, so the first step is never missing.
        if (riskScore >= HighRiskThreshold)
        {
            actions.Add("sonra kaldır");
        }
        else if (riskScore >= MediumRiskThreshold)
        {
            actions.Add("incele, gerekirse kaldır");
        }
        else if (riskScore >= ReportThreshold)
        {
            actions.Add("yakından takip et");
        }
        else
        {
            actions.Add("takip et");
        }

        if (actions.Count == 0)
        {
            return "Uygulamayı manuel inceleyin.";
        }

        return char.ToUpper(actions[0][0]) + actions[0].Substring(1) + ". " + string.Join(", ", actions.Skip(1));
    }

    /// <summary>
    /// Joins up to three distinct, non-blank reasons with commas, or returns an empty string for
    /// null input.
    /// </summary>
    private string BuildReasonSummary(IEnumerable<string> reasons)
    {
        if (reasons == null)
        {
            return string.Empty;
        }

        return string.Join(", ", reasons
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3));
    }

    /// <summary>
    /// Requires exit code 0, the word success in the combined output and no failure word, because
    /// the package tools can exit cleanly while reporting a failure.
    /// </summary>
    private bool IsAdbSuccess(AdbCommandResult result)
    {
        var text = (result.Output + Environment.NewLine + result.Error).ToLowerInvariant();
        return result.ExitCode == 0 && text.Contains("success") && !text.Contains("failure");
    }

    /// <summary>
    /// Tries four uninstall forms in turn, with and without user 0. It stops as soon as one reports
    /// success or the package is no longer listed for the user.
    /// </summary>
    private CleanupActionResult UninstallUserPackageRobust(string adbDeviceId, string package)
    {
        var quotedPackage = QuoteShellArgument(package);
        var uninstallCommands = new[]
        {
            "shell pm uninstall --user 0 " + quotedPackage,
            "shell cmd package uninstall --user 0 " + quotedPackage,
            "shell pm uninstall " + quotedPackage,
            "shell cmd package uninstall " + quotedPackage
        };

        var details = new List<string>();
        // Keeps the last attempt for the failure message and collects each attempt's compacted
        // text for the detail.
        AdbCommandResult? lastResult = null;
        foreach (var command in uninstallCommands)
        {
            var commandResult = RunDeviceAdbDetailed(adbDeviceId, command);
            lastResult = commandResult;
            var detail = CompactAdbDetail(commandResult);
            if (!string.IsNullOrWhiteSpace(detail))
            {
                details.Add(detail);
            }

            // A command that prints no success is still treated as a success if a follow-up
            // listing no longer shows the package.
            if (IsAdbSuccess(commandResult) || !IsPackageInstalledForUser(adbDeviceId, package))
            {
                return new CleanupActionResult
                {
                    Target = package,
                    Action = "Kaldırma",
                    Success = true,
                    Detail = "Uygulama kaldırıldı."
                };
            }
        }

        return new CleanupActionResult
        {
            Target = package,
            Action = "Kaldırma",
            Success = false,
            Detail = BuildUninstallFailureDetail(lastResult, details)
        };
    }

    /// <summary>
    /// Returns whether the package is listed, using the first listing command that gives usable
    /// output. The listings filter by substring, so the parsed names are compared exactly.
    /// </summary>
    private bool IsPackageInstalledForUser(string adbDeviceId, string package)
    {
        foreach (var command in new[]
        {
            "shell cmd package list packages --user 0 " + QuoteShellArgument(package),
            "shell pm list packages --user 0 " + QuoteShellArgument(package),
            "shell pm list packages " + QuoteShellArgument(package)
        })
        {
            var result = RunDeviceAdbDetailed(adbDeviceId, command);
            var output = result.Output + Environment.NewLine + result.Error;
            if (!IsUsablePackageListOutput(output))
            {
                continue;
            }

            return ParsePackageListOutput(output)
                .Any(x => string.Equals(x, package, StringComparison.OrdinalIgnoreCase));
        }

        // When no command gives usable output, the package is assumed to be still installed, so
        // the uninstall loop keeps trying.
        return true;
    }

    /// <summary>
    /// Output is usable only if it has at least one package tag and no unknown-option,
    /// unknown-command or error text.
    /// </summary>
    private static bool IsUsablePackageListOutput(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return false;
        }

        var lower = output.ToLowerInvariant();
        return lower.Contains("package:") &&
               !lower.Contains("unknown option") &&
               !lower.Contains("unknown command") &&
               !lower.Contains("error:");
    }

    /// <summary>
    /// Combines a translated reason from the last attempt with up to two distinct raw ADB details.
    /// Example: failed for one reason, ADB: text1 | text2.
    /// </summary>
    private string BuildUninstallFailureDetail(AdbCommandResult? lastResult, IReadOnlyList<string> attemptDetails)
    {
        var primary = lastResult == null
            ? "İşlem tamamlanamadı."
            : TranslateAdbDetail(lastResult, false, "Uygulama kaldırıldı.");

        var compactAttempts = attemptDetails
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToList();

        if (compactAttempts.Count == 0)
        {
            return primary;
        }

        return primary + " ADB: " + string.Join(" | ", compactAttempts);
    }

    /// <summary>
    /// Joins output and error, turns line breaks into spaces, collapses repeated spaces and cuts
    /// the result to 160 characters. Longer text becomes 157 characters plus an ellipsis.
    /// </summary>
    private static string CompactAdbDetail(AdbCommandResult result)
    {
        var combined = string.Join(" ", new[] { result.Output, result.Error }.Where(x => !string.IsNullOrWhiteSpace(x)))
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Trim();

        while (combined.Contains("  ", StringComparison.Ordinal))
        {
            combined = combined.Replace("  ", " ");
        }

        return combined.Length <= 160 ? combined : combined.Substring(0, 157) + "...";
    }

    /// <summary>
    /// Checks each fixed browser name with an exact line match, because the listing filter also
    /// returns packages whose names only contain it.
    /// </summary>
    private List<string> GetInstalledBrowserNotificationTargets(string adbDeviceId)
    {
        var candidates = new[]
        {
            "com.android.chrome",
            "com.chrome.beta",
            "com.chrome.dev",
            "com.chrome.canary",
            "com.google.android.apps.chrome",
            "com.android.browser",
            "com.sec.android.app.sbrowser"
        };

        var installed = new List<string>();
        foreach (var package in candidates)
        {
            var output = RunDeviceAdb(adbDeviceId, "shell pm list packages " + package);
            if (output
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(x => string.Equals(x.Trim(), "package:" + package, StringComparison.OrdinalIgnoreCase)))
            {
                installed.Add(package);
            }
        }

        return installed;
    }

    /// <summary>
    /// Tries two app-ops forms and then a permission revoke, and stops at the first command that
    /// exits 0. The package is not quoted, and callers only pass names from the fixed browser list.
    /// </summary>
    private AdbCommandResult DisableBrowserNotifications(string adbDeviceId, string package)
    {
        var commands = new[]
        {
            "shell appops set " + package + " POST_NOTIFICATION deny",
            "shell cmd appops set " + package + " POST_NOTIFICATION deny",
            "shell pm revoke " + package + " android.permission.POST_NOTIFICATIONS"
        };

        var details = new List<string>();
        foreach (var command in commands)
        {
            var result = RunDeviceAdbDetailed(adbDeviceId, command);
            var detail = (result.Output + " " + result.Error).Trim();
            if (!string.IsNullOrWhiteSpace(detail))
            {
                details.Add(detail);
            }

            // Success is judged by exit code alone and replaced with a synthetic result, so
            // IsAdbSuccess sees Success in the output.
            if (result.ExitCode == 0)
            {
                return new AdbCommandResult
                {
                    ExitCode = 0,
                    Output = "Success",
                    Error = "Chrome/site notification permission disabled without clearing browser data."
                };
            }
        }

        // On total failure the result carries exit code -1 and the joined outputs, or a fixed note
        // when every command was silent.
        return new AdbCommandResult
        {
            ExitCode = -1,
            Output = string.Empty,
            Error = details.Count > 0
                ? string.Join(" | ", details)
                : "Notification permission command not supported on this device."
        };
    }

    /// <summary>
    /// On success, a message containing verisi is replaced with text saying notifications were
    /// turned off and browser data kept. On failure, the first matching error pattern picks the
    /// Turkish reason, so more specific patterns are tested before general ones.
    /// </summary>
    private string TranslateAdbDetail(AdbCommandResult result, bool success, string successMessage)
    {
        if (success)
        {
            if (successMessage.IndexOf("verisi", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Tarayici bildirimleri kapatildi. Chrome verisi silinmedi.";
            }

            return successMessage;
        }

        var text = (result.Output + Environment.NewLine + result.Error).ToLowerInvariant();
        if (text.Contains("unknown package"))
        {
            return "Paket bulunamadı.";
        }

        if (text.Contains("not installed for 0"))
        {
            return "Uygulama bu kullanıcıda kurulu görünmüyor.";
        }

        if (text.Contains("delete_failed_owner_blocked") || text.Contains("owner blocked"))
        {
            return "Cihaz sahibi / iş profili politikası kaldırmayı engelledi.";
        }

        if (text.Contains("delete_failed_device_policy_manager") ||
            text.Contains("device_policy_manager") ||
            text.Contains("active admin"))
        {
            return "Device admin yetkisi açık olduğu için kaldırılamadı.";
        }

        if (text.Contains("delete_failed_internal_error"))
        {
            return "Android paket yöneticisi iç hata döndürdü; alternatif komutlar da başarısız oldu.";
        }

        if (text.Contains("delete_failed_user_restricted"))
        {
            return "Kullanıcı kısıtı nedeniyle kaldırılamadı.";
        }

        if (text.Contains("device policy"))
        {
            return "Device admin yetkisi nedeniyle kaldırılamadı.";
        }

        if (text.Contains("securityexception"))
        {
            return "Güvenlik kısıtı nedeniyle işlem yapılamadı.";
        }

        if (text.Contains("failed"))
        {
            return "İşlem başarısız oldu.";
        }

        return "İşlem tamamlanamadı.";
    }

    /// <summary>
    /// Shows a Turkish not-found label for an empty package in the summary.
    /// </summary>
    private string FormatSummaryPackage(string package)
    {
        return string.IsNullOrWhiteSpace(package) ? "Bulunamadı" : package;
    }

    /// <summary>
    /// Returns the standard output, or the error text when the output is blank. This lets callers
    /// parse whichever text the command produced.
    /// </summary>
    private string RunDeviceAdb(string adbDeviceId, string command)
    {
        var result = RunDeviceAdbDetailed(adbDeviceId, command);
        return string.IsNullOrWhiteSpace(result.Output) ? result.Error : result.Output;
    }

    /// <summary>
    /// Every device command goes through here, so the device selector is added once, in one place.
    /// </summary>
    private AdbCommandResult RunDeviceAdbDetailed(string adbDeviceId, string command)
    {
        return _adb.RunAdbDetailed("-s " + QuoteAdbArgument(adbDeviceId) + " " + command);
    }

    /// <summary>
    /// Wraps the device id in double quotes after escaping backslashes and double quotes. Example:
    /// a"b becomes "a\"b".
    /// </summary>
    private static string QuoteAdbArgument(string value)
    {
        var escaped = (value ?? string.Empty)
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"");
        return "\"" + escaped + "\"";
    }

    /// <summary>
    /// Plain names made of letters, digits, dots, underscores and hyphens pass through unchanged.
    /// Anything else is wrapped in single quotes, with each single quote written as '\''. Example:
    /// my app becomes 'my app'.
    /// </summary>
    private static string QuoteShellArgument(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length > 0 && normalized.All(ch =>
                char.IsLetterOrDigit(ch) ||
                ch == '.' ||
                ch == '_' ||
                ch == '-'))
        {
            return normalized;
        }

        var escaped = normalized.Replace("'", "'\\''");
        return "'" + escaped + "'";
    }

    /// <summary>
    /// An explicit ADB id wins. Otherwise the device id is used when the connection type is ADB,
    /// and an empty string means no ADB access.
    /// </summary>
    private static string GetAdbDeviceId(DeviceInfo device)
    {
        if (device == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(device.AdbDeviceId))
        {
            return device.AdbDeviceId;
        }

        if (device.ConnectionType == DeviceConnectionType.Adb)
        {
            return device.DeviceId;
        }

        return string.Empty;
    }
}
