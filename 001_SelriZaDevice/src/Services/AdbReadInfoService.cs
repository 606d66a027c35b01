/*
 * Collects a hardware and software profile of an Android device over ADB and returns it as one
 * DeviceReadInfo. Read defines local helpers that send each command through _adb, pinned to one
 * device with -s when an id is given, and fills fields from getprop keys tried in order, shell
 * reads of /proc and /sys, and dumpsys output. Raw text then goes to the Apply methods, which
 * parse it with regexes and write formatted strings into the same info object; some of them read
 * fields set earlier, so the call order in Read matters. The string "-" marks a missing value
 * throughout: IsUsable rejects it along with empty, null, unknown and error text, FirstUsable
 * picks the first value that passes, and NormalizeFields turns every leftover unusable string
 * property into "-".
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using SelriZa.Core.Models;

namespace SelriZa.Device.Services;

public class AdbReadInfoService
{
    /// <summary>
    /// Each instance owns one AdbSimpleService, and every command Read issues goes through its Run
    /// method.
    /// </summary>
    private readonly AdbSimpleService _adb = new();

    /// <summary>
    /// An empty or whitespace deviceId runs commands without -s. Every prop lookup and shell read
    /// is a separate Run call, so one Read makes many ADB round trips. The steps run in sequence,
    /// and later steps depend on fields that earlier ones fill.
    /// </summary>
    public DeviceReadInfo Read(string deviceId = "")
    {
        // Adds "-s deviceId" in front of the command only when an id was supplied. The output is
        // returned raw, so callers that use cmd directly still get carriage returns.
        string cmd(string command)
        {
            if (!string.IsNullOrWhiteSpace(deviceId))
                return _adb.Run($"-s {deviceId} {command}");

            return _adb.Run(command);
        }

        // Normalize strips carriage returns and trims, so shell results can be compared and
        // matched line by line.
        string shell(string command) => Normalize(cmd($"shell {command}"));
        // A single key lookup. Any unusable output, such as an empty property or an error message,
        // is reported as "-" rather than as the raw text.
        string prop(string key)
        {
            var value = shell($"getprop {key}");
            return IsUsable(value) ? value : "-";
        }
        // Tries the keys in order and returns the first usable value. Each key costs one getprop
        // call, and the result is "-" when none of them yields anything.
        string propAny(string[] keys)
        {
            foreach (var key in keys)
            {
                var value = prop(key);
                if (IsUsable(value))
                    return value;
            }

            return "-";
        }

        // The full getprop listing is fetched once and kept raw for ExtractPropertyValue. That
        // search finds keys by substring, so it can catch vendor-specific names that the exact
        // lookups miss.
        var getpropRaw = cmd("shell getprop");

        // Most fields come straight from propAny. HardwareVersionInfo first asks for the known
        // keys one by one, then searches the raw dump with those keys plus looser suffixes such as
        // "hardware.version". Because of that substring match, a line like
        // ro.vendor.hardware.version also satisfies "hardware.version". DebuggableState and
        // BootloaderLocked turn "1" and "0" into words through BoolState.
        var info = new DeviceReadInfo
        {
            Brand = propAny(new[] { "ro.product.brand" }),
            Manufacturer = propAny(new[] { "ro.product.manufacturer", "ro.product.vendor.manufacturer" }),
            Model = propAny(new[] { "ro.product.model" }),
            DeviceCodeName = propAny(new[] { "ro.product.device" }),
            ProductName = propAny(new[] { "ro.product.name" }),
            AndroidVersion = propAny(new[] { "ro.build.version.release" }),
            SdkVersion = propAny(new[] { "ro.build.version.sdk" }),
            BuildId = propAny(new[] { "ro.build.id" }),
            BuildFingerprint = propAny(new[] { "ro.build.fingerprint" }),
            BuildType = propAny(new[] { "ro.build.type" }),
            BuildTags = propAny(new[] { "ro.build.tags" }),
            SoftwareVersion = propAny(new[] { "ro.build.display.id" }),
            SecurityPatch = propAny(new[] { "ro.build.version.security_patch" }),
            TimeZone = propAny(new[] { "persist.sys.timezone", "persist.sys.timezone_2" }),
            Cpu = propAny(new[] { "ro.product.cpu.abi" }),
            SupportedAbis = propAny(new[] { "ro.product.cpu.abilist" }),
            SocManufacturer = propAny(new[] { "ro.soc.manufacturer", "ro.hardware.chipname" }),
            SocModel = propAny(new[] { "ro.soc.model", "ro.board.platform" }),
            Platform = propAny(new[] { "ro.board.platform" }),
            Board = propAny(new[] { "ro.product.board" }),
            HardwareInfo = propAny(new[] { "ro.hardware" }),
            HardwareVersionInfo = FirstUsable(
                propAny(new[]
                {
                    "ro.boot.hwversion",
                    "ro.boot.hardware.revision",
                    "ro.boot.hardware.version",
                    "ro.boot.hardware.info",
                    "ro.hardware.version",
                    "ro.vendor.hardware.version",
                    "ro.vendor.hwversion",
                    "ro.vendor.hw.version",
                    "persist.vendor.hwversion",
                    "persist.sys.hwversion",
                    "ro.product.hardware.sku",
                    "ro.boot.product.hardware.sku",
                    "ro.boot.hardware.sku"
                }),
                ExtractPropertyValue(getpropRaw, new[]
                {
                    "ro.boot.hwversion",
                    "ro.boot.hardware.revision",
                    "ro.boot.hardware.version",
                    "ro.boot.hardware.info",
                    "ro.hardware.version",
                    "ro.vendor.hardware.version",
                    "ro.vendor.hwversion",
                    "ro.vendor.hw.version",
                    "persist.vendor.hwversion",
                    "persist.sys.hwversion",
                    "ro.product.hardware.sku",
                    "ro.boot.product.hardware.sku",
                    "ro.boot.hardware.sku",
                    "vendor.hwversion",
                    "vendor.hw.version",
                    "hardware.info",
                    "hardware.version",
                    "hardware.revision"
                }),
                "-"),
            KernelVersion = shell("uname -a"),
            BootloaderVersion = propAny(new[] { "ro.bootloader" }),
            BasebandVersion = propAny(new[] { "gsm.version.baseband", "ril.sw_ver" }),
            SerialNumber = propAny(new[] { "ro.serialno", "ro.boot.serialno" }),
            AndroidId = shell("settings get secure android_id"),
            OperatorName = propAny(new[] { "gsm.operator.alpha", "gsm.sim.operator.alpha" }),
            NetworkType = propAny(new[] { "gsm.network.type" }),
            SimState = propAny(new[] { "gsm.sim.state" }),
            SelinuxState = shell("getenforce"),
            DebuggableState = BoolState(propAny(new[] { "ro.debuggable" }), "Enabled", "Disabled"),
            VerifiedBootState = propAny(new[] { "ro.boot.verifiedbootstate" }),
            BootloaderLocked = BoolState(propAny(new[] { "ro.boot.flash.locked" }), "Locked", "Unlocked"),
            DeviceState = propAny(new[] { "ro.boot.vbmeta.device_state" })
        };

        // DeviceName runs after the initializer because its last fallback joins Manufacturer and
        // Model. If both of those are "-", the trimmed join is "- -", which counts as usable.
        info.DeviceName = FirstUsable(
            shell("settings get global device_name"),
            shell("settings get secure bluetooth_name"),
            $"{info.Manufacturer} {info.Model}".Trim(),
            "-");
        // The value of ro.build.date.utc is read as Unix seconds and formatted by FormatBuildDate.
        info.BuildDateUtc = FormatBuildDate(propAny(new[] { "ro.build.date.utc" }));
        // Root is reported as Granted only when the id command run through su prints uid=0. Any
        // other output, including an error that su is not found, gives Denied.
        info.RootAccess = shell("su -c id").Contains("uid=0", StringComparison.OrdinalIgnoreCase) ? "Granted" : "Denied";
        var cryptoState = propAny(new[] { "ro.crypto.state" });
        var cryptoType = propAny(new[] { "ro.crypto.type" });
        // Prefers the state and type joined with a slash, such as "encrypted / file". If neither
        // is usable, the join is empty, FirstUsable falls back to cryptoState, which is then "-",
        // and so the result is "-".
        info.CryptoState = FirstUsable(JoinWithSlash(cryptoState, cryptoType), cryptoState, "-");
        // The last argument is the highest cpuinfo_max_freq in kHz found across all policy and
        // per-CPU files. It is reduced to one line by sort -nr and head -n 1.
        ApplyCpuInfo(
            info,
            cmd("shell cat /proc/cpuinfo"),
            shell("cat /sys/devices/system/cpu/present 2>/dev/null"),
            shell("cat /sys/devices/system/cpu/online 2>/dev/null"),
            shell("sh -c 'for f in /sys/devices/system/cpu/cpufreq/policy*/cpuinfo_max_freq /sys/devices/system/cpu/cpu*/cpufreq/cpuinfo_max_freq; do [ -f \"$f\" ] && cat \"$f\"; done 2>/dev/null | sort -nr | head -n 1'"));
        ApplyBatteryInfo(
            info,
            cmd("shell dumpsys battery"));
        ApplyMemoryInfo(
            info,
            cmd("shell cat /proc/meminfo"));
        ApplyStorageInfo(
            info,
            cmd("shell df /data"));
        // Gathers every storage probe the device allows, each with errors sent to /dev/null. The
        // boot device name comes from /proc/bootdevice/name, or else from the boot properties. The
        // wwid loop feeds the ufsSerial parameter. The UFS descriptor probe keeps errors through
        // 2>&1 so that ResolveStorageAccessNote can detect denied reads.
        ApplyFlashStorageInfo(
            info,
            FirstUsable(shell($"cat /proc/bootdevice/name 2>/dev/null"), propAny(new[] { "ro.boot.bootdevice", "ro.boot.boot_devices", "ro.boot.bootdevice_id" })),
            shell("cat /sys/class/block/mmcblk0/device/type 2>/dev/null"),
            shell("cat /sys/class/block/mmcblk0/device/name 2>/dev/null"),
            shell("cat /sys/class/block/mmcblk0/device/cid 2>/dev/null"),
            shell("cat /sys/class/block/mmcblk0/device/serial 2>/dev/null"),
            shell("cat /sys/class/block/mmcblk0/device/manfid 2>/dev/null"),
            shell("ls /sys/class/scsi_device 2>/dev/null"),
            shell("cat /proc/scsi/scsi 2>/dev/null"),
            shell("sh -c 'cat /sys/class/scsi_device/*/device/model 2>/dev/null | head -n 1'"),
            shell("sh -c 'cat /sys/class/scsi_device/*/device/vendor 2>/dev/null | head -n 1'"),
            shell("sh -c 'cat /sys/class/scsi_device/*/device/rev 2>/dev/null | head -n 1'"),
            shell("sh -c 'for f in /sys/block/sd*/device/model /sys/class/block/sd*/device/model /sys/class/scsi_disk/*/device/model; do [ -f \"$f\" ] && cat \"$f\"; done 2>/dev/null | head -n 1'"),
            shell("sh -c 'for f in /sys/block/sd*/device/vendor /sys/class/block/sd*/device/vendor /sys/class/scsi_disk/*/device/vendor; do [ -f \"$f\" ] && cat \"$f\"; done 2>/dev/null | head -n 1'"),
            shell("sh -c 'for f in /sys/block/sd*/device/rev /sys/class/block/sd*/device/rev /sys/class/scsi_disk/*/device/rev; do [ -f \"$f\" ] && cat \"$f\"; done 2>/dev/null | head -n 1'"),
            shell("sh -c 'for f in /sys/block/sd*/device/wwid /sys/class/block/sd*/device/wwid /sys/class/scsi_device/*/device/wwid; do [ -f \"$f\" ] && cat \"$f\"; done 2>/dev/null | head -n 1'"),
            shell("sh -c 'for f in /sys/devices/platform/*.ufs/string_descriptors/product_name /sys/devices/platform/*.ufs/string_descriptors/manufacturer_name /sys/devices/platform/*.ufs/string_descriptors/serial_number /sys/devices/platform/*.ufs/string_descriptors/product_revision /sys/devices/platform/*.ufs/device_descriptor/manufacturer_id /sys/devices/platform/*.ufs/device_descriptor/device_version /sys/devices/platform/*.ufs/device_descriptor/specification_version /sys/devices/platform/*.ufs/health_descriptor/life_time_estimation_a /sys/devices/platform/*.ufs/health_descriptor/life_time_estimation_b /sys/devices/platform/*.ufs/health_descriptor/eol_info; do [ -e \"$f\" ] && echo \"$f=$(cat \"$f\" 2>&1)\"; done | head -n 80'"),
            shell("sh -c 'for root in /sys/class/ufs /sys/bus/platform/devices /sys/devices/platform /sys/devices/soc0; do [ -d \"$root\" ] || continue; find \"$root\" -maxdepth 8 -type f \\( -iname \"*product*\" -o -iname \"*manufacturer*\" -o -iname \"*serial*\" -o -iname \"*model*\" -o -iname \"*vendor*\" -o -iname \"*rev*\" -o -iname \"*spec*\" -o -iname \"*descriptor*\" -o -iname \"*desc*\" \\) 2>/dev/null; done | sort -u | while read f; do v=$(cat \"$f\" 2>/dev/null); [ -n \"$v\" ] && echo \"$f=$v\"; done | head -n 180'"),
            shell("sh -c 'for f in /sys/class/ufs/*/device_descriptor/* /sys/class/ufs/*/geometry_descriptor/* /sys/class/ufs/*/health_descriptor/* /sys/class/ufs/*/*descriptor*/*; do [ -f \"$f\" ] && v=$(cat \"$f\" 2>/dev/null) && [ -n \"$v\" ] && echo \"$f=$v\"; done 2>/dev/null | head -n 120'"),
            shell("sh -c 'for f in $(find /sys -maxdepth 8 -type f \\( -name model -o -name vendor -o -name rev -o -name product_name -o -name manufacturer -o -name manufacturer_name -o -name manufacturer_id -o -name serial -o -name serial_number -o -name wwid -o -name name \\) 2>/dev/null | grep -Ei \"ufs|scsi|sd[a-z]|storage|bootdevice\"); do v=$(cat \"$f\" 2>/dev/null); [ -n \"$v\" ] && echo \"$f=$v\"; done | head -n 120'"),
            shell("sh -c 'for b in /sys/block/* /sys/class/block/*; do [ -e \"$b\" ] || continue; n=$(basename \"$b\"); case \"$n\" in sd*|mmcblk*) echo \"$n=$(readlink -f \"$b\" 2>/dev/null)\";; esac; done 2>/dev/null'"),
            shell("ls -l /dev/block/by-name 2>/dev/null"));
        ApplyDisplayInfo(
            info,
            shell("wm size"),
            shell("wm density"),
            cmd("shell dumpsys display"));
        // The final argument is an empty list, so the screen-reading step in ApplyImeiInfo adds
        // nothing here. Imei2 handling needs SimState, NetworkType and OperatorName, which the
        // initializer has already set.
        ApplyImeiInfo(
            info,
            cmd("shell dumpsys iphonesubinfo"),
            shell("service call iphonesubinfo 1"),
            shell("service call iphonesubinfo 3"),
            shell("cmd phone get-imei -s 0"),
            shell("cmd phone get-imei -s 1"),
            Array.Empty<string>());
        // Must run last. It replaces every unusable string property, including ones no step ever
        // set, with "-".
        NormalizeFields(info);

        return info;
    }

    /// <summary>
    /// CpuModel takes the first usable value from the cpuinfo Hardware, Processor and model name
    /// lines, then falls back to the SoC, platform and hardware properties. Those properties must
    /// already be filled when this runs.
    /// </summary>
    private static void ApplyCpuInfo(
        DeviceReadInfo info,
        string cpuInfo,
        string presentCpus,
        string onlineCpus,
        string maxFrequencyKhz)
    {
        // ExtractCpuInfoValue matches keys case-sensitively, so "Processor" does not catch the
        // lowercase per-core "processor : N" lines.
        info.CpuModel = FirstUsable(
            ExtractCpuInfoValue(cpuInfo, "Hardware"),
            ExtractCpuInfoValue(cpuInfo, "Processor"),
            ExtractCpuInfoValue(cpuInfo, "model name"),
            info.SocModel,
            info.Platform,
            info.HardwareInfo,
            "-");

        // Counts cores from the present range, or from the online range if present is unusable.
        // For example, "0-7" gives 8. FirstUsable yields "-" when neither is usable, and
        // CountCpuRange maps that to 0.
        var cpuCores = CountCpuRange(FirstUsable(presentCpus, onlineCpus));
        // The fallback counts lines that begin with "processor" followed by a colon, ignoring
        // case.
        if (cpuCores <= 0)
            cpuCores = Regex.Matches(cpuInfo ?? string.Empty, @"(?im)^processor\s*:", RegexOptions.CultureInvariant).Count;

        // The literal "cekirdek" suffix is kept as written, and a count of 0 becomes "-".
        info.CpuCores = cpuCores > 0 ? $"{cpuCores} cekirdek" : "-";
        info.CpuMaxFrequency = FormatCpuFrequency(maxFrequencyKhz);
    }

    /// <summary>
    /// Parses the "key: value" lines of the battery dump. An empty dump leaves every battery field
    /// unset, and NormalizeFields later turns them into "-".
    /// </summary>
    private static void ApplyBatteryInfo(DeviceReadInfo info, string dump)
    {
        if (string.IsNullOrWhiteSpace(dump))
            return;

        var values = ParseKeyValueLines(dump);
        // The scale defaults to "100" when the dump has no scale line, so the level is then taken
        // as a percentage directly.
        var scale = values.TryGetValue("scale", out var scaleValue) ? scaleValue : "100";
        info.BatteryLevel = PercentValue(GetValue(values, "level"), scale);
        info.BatteryStatus = BatteryStatusText(GetValue(values, "status"));
        info.BatteryHealth = BatteryHealthText(GetValue(values, "health"));
        info.BatteryTemperature = TemperatureValue(GetValue(values, "temperature"));
        info.BatteryVoltage = VoltageValue(GetValue(values, "voltage"));
        info.BatteryTechnology = FirstUsable(GetValue(values, "technology"), "-");
    }

    /// <summary>
    /// Both values come from the /proc/meminfo kB lines. A missing line yields 0, which
    /// FormatKilobytes reports as "-".
    /// </summary>
    private static void ApplyMemoryInfo(DeviceReadInfo info, string dump)
    {
        if (string.IsNullOrWhiteSpace(dump))
            return;

        var totalKb = ExtractMemInfoKb(dump, "MemTotal");
        var availableKb = ExtractMemInfoKb(dump, "MemAvailable");
        info.TotalRam = FormatKilobytes(totalKb);
        info.AvailableRam = FormatKilobytes(availableKb);
    }

    /// <summary>
    /// Reads the df line for /data and treats the second and fourth columns as 1K-block counts for
    /// the total and available space.
    /// </summary>
    private static void ApplyStorageInfo(DeviceReadInfo info, string dump)
    {
        if (string.IsNullOrWhiteSpace(dump))
            return;

        // Takes the last line that mentions /data. The reversal makes a later matching line win
        // over an earlier one.
        var line = dump.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Reverse()
            .FirstOrDefault(x => x.Contains("/data", StringComparison.OrdinalIgnoreCase));

        if (string.IsNullOrWhiteSpace(line))
            return;

        // For "/dev/block/dm-5 115302720 40000000 75302720 35% /data", the total 115302720 kB
        // formats as "109.96 GB" and the available 75302720 kB as "71.81 GB". Sizes printed with
        // unit suffixes such as "110G" parse to 0 and show as "-".
        var parts = Regex.Split(line, @"\s+").Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (parts.Length < 4)
            return;

        var totalKb = ParseLong(parts[1]);
        var availableKb = ParseLong(parts[3]);
        info.TotalStorage = FormatKilobytes(totalKb);
        info.AvailableStorage = FormatKilobytes(availableKb);
    }

    /// <summary>
    /// Turns the raw storage probes into a type, model, vendor, serial, CID, bus and access note.
    /// Each field is a FirstUsable chain ordered from the most specific source to the most generic.
    /// Controller names are filtered out so a host adapter is never reported as the storage chip.
    /// The revision is appended to the model only after the access note is computed.
    /// </summary>
    private static void ApplyFlashStorageInfo(
        DeviceReadInfo info,
        string bootDeviceName,
        string mmcType,
        string mmcName,
        string mmcCid,
        string mmcSerial,
        string mmcManufacturerId,
        string scsiDevices,
        string procScsiDump,
        string ufsModel,
        string ufsVendor,
        string ufsRevision,
        string ufsModelByBlock,
        string ufsVendorByBlock,
        string ufsRevisionByBlock,
        string ufsSerial,
        string samsungUfsDescriptorProbe,
        string ufsClassHints,
        string ufsDescriptorHints,
        string ufsSysfsHints,
        string blockDeviceInventory,
        string blockByName)
    {
        // /proc/scsi/scsi gives fallback model, vendor and revision values, taken from the first
        // device it lists.
        var scsiModel = NormalizeStorageText(ExtractProcScsiField(procScsiDump, "Model"));
        var scsiVendor = NormalizeStorageText(ExtractProcScsiField(procScsiDump, "Vendor"));
        var scsiRevision = NormalizeStorageText(ExtractProcScsiField(procScsiDump, "Rev"));
        // Direct sysfs values win over the block-device loop, which wins over /proc/scsi. Only the
        // first usable line of the chosen text is kept.
        var resolvedUfsModel = NormalizeStorageText(FirstUsableLine(FirstUsable(ufsModel, ufsModelByBlock, scsiModel)));
        var resolvedUfsVendor = NormalizeStorageText(FirstUsableLine(FirstUsable(ufsVendor, ufsVendorByBlock, scsiVendor)));
        var resolvedUfsRevision = NormalizeStorageText(FirstUsableLine(FirstUsable(ufsRevision, ufsRevisionByBlock, scsiRevision)));
        var resolvedUfsSerial = NormalizeStorageText(FirstUsableLine(ufsSerial));
        var resolvedMmcName = NormalizeStorageText(FirstUsableLine(mmcName));
        var resolvedMmcManufacturerId = NormalizeStorageText(FirstUsableLine(mmcManufacturerId));
        // The descriptor, class and sysfs hint dumps are searched together. Names are tried in the
        // order given, so a product_name entry beats a model entry wherever each one appears.
        var resolvedHintModel = NormalizeStorageText(ExtractStorageHintValue(ufsDescriptorHints + "\n" + ufsClassHints + "\n" + ufsSysfsHints, "product_name", "product", "model", "name"));
        var resolvedHintVendor = NormalizeStorageText(ExtractStorageHintValue(ufsDescriptorHints + "\n" + ufsClassHints + "\n" + ufsSysfsHints, "manufacturer_name", "manufacturer", "manufacturer_id", "vendor"));
        var resolvedHintSerial = NormalizeStorageText(ExtractStorageHintValue(ufsDescriptorHints + "\n" + ufsClassHints + "\n" + ufsSysfsHints, "serial_number", "serial", "wwid"));
        var sysfsHintModel = NormalizeStorageText(ExtractStorageHintValue(ufsSysfsHints, "product_name", "model", "name"));
        var sysfsHintVendor = NormalizeStorageText(ExtractStorageHintValue(ufsSysfsHints, "manufacturer_name", "manufacturer", "manufacturer_id", "vendor"));
        var sysfsHintSerial = NormalizeStorageText(ExtractStorageHintValue(ufsSysfsHints, "serial_number", "serial", "wwid"));
        // A lower-cased join of every raw probe is built so the type detection can look for "ufs"
        // or "mmcblk" anywhere. That includes paths in the by-name listing and in the hint output.
        var combined = string.Join(" ", new[]
        {
            bootDeviceName,
            mmcType,
            mmcName,
            mmcCid,
            mmcSerial,
            mmcManufacturerId,
            scsiDevices,
            procScsiDump,
            ufsModel,
            ufsVendor,
            ufsRevision,
            ufsModelByBlock,
            ufsVendorByBlock,
            ufsRevisionByBlock,
            ufsSerial,
            samsungUfsDescriptorProbe,
            ufsClassHints,
            ufsDescriptorHints,
            ufsSysfsHints,
            blockDeviceInventory,
            blockByName
        }).ToLowerInvariant();

        // UFS is decided before eMMC. A model in /proc/scsi/scsi, or any usable scsi_device
        // entry, counts as a UFS signal, so a device showing both signals is reported as UFS.
        var hasUfsSignal = combined.Contains("ufs", StringComparison.OrdinalIgnoreCase)
                           || IsUsable(ufsModel)
                           || IsUsable(ufsModelByBlock)
                           || IsUsable(ufsVendor)
                           || IsUsable(ufsVendorByBlock)
                           || IsUsable(scsiModel)
                           || HasScsiDevice(scsiDevices);
        // eMMC is signalled by an mmcblk mention, a device type of exactly "MMC", or a usable MMC
        // name or CID.
        var hasMmcSignal = combined.Contains("mmcblk", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(mmcType.Trim(), "MMC", StringComparison.OrdinalIgnoreCase)
                           || IsUsable(mmcName)
                           || IsUsable(mmcCid);

        // This ternary fixes the type precedence: UFS, then eMMC, then "Unknown".
        info.StorageType = hasUfsSignal ? "UFS" : hasMmcSignal ? "eMMC" : "Unknown";
        // Model precedence is the combined hints, then the sysfs-only hints, then the resolved
        // UFS/SCSI model, then the MMC name. Each of the first three is emptied when it looks like
        // a controller name.
        var hintStorageModel = NonControllerStorageModel(resolvedHintModel);
        var sysfsStorageModel = NonControllerStorageModel(sysfsHintModel);
        var ufsStorageModel = NonControllerStorageModel(resolvedUfsModel);
        info.StorageModel = FirstUsable(hintStorageModel, sysfsStorageModel, ufsStorageModel, resolvedMmcName, "-");
        // Numeric UFS manufacturer IDs are mapped to names first, then the raw vendor texts are
        // tried. After that come vendors inferred from model prefixes, and finally the MMC
        // manufacturer ID, mapped and then raw.
        info.StorageVendor = FirstUsable(
            NormalizeUfsManufacturerId(resolvedHintVendor),
            NormalizeUfsManufacturerId(sysfsHintVendor),
            NormalizeUfsManufacturerId(resolvedUfsVendor),
            resolvedHintVendor,
            sysfsHintVendor,
            resolvedUfsVendor,
            InferStorageVendor(resolvedHintModel),
            InferStorageVendor(sysfsHintModel),
            InferStorageVendor(resolvedUfsModel),
            NormalizeMmcManufacturerId(resolvedMmcManufacturerId),
            resolvedMmcManufacturerId,
            "-");
        // The serial takes the hint serials before the wwid-based UFS serial and the MMC serial
        // file. The CID comes only from the MMC cid file.
        info.StorageSerial = FirstUsable(resolvedHintSerial, sysfsHintSerial, resolvedUfsSerial, FirstUsableLine(mmcSerial), "-");
        info.StorageCid = FirstUsable(FirstUsableLine(mmcCid), "-");
        // The bus comes from the block-device inventory first, then from the detected type. The
        // boot device name is the last fallback, and only if it does not look like a controller.
        info.StorageBus = FirstUsable(
            ExtractStorageBus(blockDeviceInventory),
            hasUfsSignal ? "SCSI/UFS" : string.Empty,
            hasMmcSignal ? "MMC/eMMC" : string.Empty,
            IsStorageControllerName(FirstUsableLine(bootDeviceName)) ? string.Empty : FirstUsableLine(bootDeviceName),
            "-");
        // This runs before the revision is appended, so the note sees the model exactly as
        // resolved.
        info.StorageAccessNote = ResolveStorageAccessNote(
            samsungUfsDescriptorProbe,
            ufsDescriptorHints,
            ufsClassHints,
            ufsSysfsHints,
            hasUfsSignal,
            info.StorageModel,
            info.StorageVendor,
            info.StorageSerial);

        // The revision is appended only when a real model exists. For example, model "ABC123" with
        // revision "0500" becomes "ABC123 rev 0500".
        if (IsUsable(resolvedUfsRevision) && IsUsable(info.StorageModel))
            info.StorageModel = $"{info.StorageModel} rev {resolvedUfsRevision}";
    }

    /// <summary>
    /// wm output is preferred for resolution and density. dumpsys display supplies the refresh
    /// rate, and the resolution too if wm gave none.
    /// </summary>
    private static void ApplyDisplayInfo(DeviceReadInfo info, string wmSize, string wmDensity, string displayDump)
    {
        if (IsUsable(wmSize))
        {
            // Regex.Match returns the first size in the output. When wm prints a physical line
            // before an override line, the physical size wins. "1080 x 2400" is stored as
            // "1080x2400".
            var sizeMatch = Regex.Match(wmSize, @"(\d+\s*x\s*\d+)");
            if (sizeMatch.Success)
                info.ScreenResolution = sizeMatch.Groups[1].Value.Replace(" ", string.Empty);
        }

        if (IsUsable(wmDensity))
        {
            // The density is the first number in the wm density output. "Physical density: 420"
            // gives "420 dpi".
            var densityMatch = Regex.Match(wmDensity, @"(\d+)");
            if (densityMatch.Success)
                info.ScreenDensity = $"{densityMatch.Groups[1].Value} dpi";
        }

        if (!string.IsNullOrWhiteSpace(displayDump))
        {
            // Takes the number after the first renderFrameRate, refreshRate or fps mention,
            // skipping any non-digits in between. "fps=60.0" gives "60.0 Hz".
            var refreshMatch = Regex.Match(displayDump, @"(?i)(?:renderFrameRate|refreshRate|fps)[^0-9]*([0-9]+(?:\.[0-9]+)?)");
            if (refreshMatch.Success)
                info.ScreenRefreshRate = $"{refreshMatch.Groups[1].Value} Hz";

            if (!IsUsable(info.ScreenResolution))
            {
                // The fallback accepts only 3 to 5 digit pairs, which keeps small values like
                // "4x4" from counting as a resolution.
                var resolutionMatch = Regex.Match(displayDump, @"(\d{3,5})\s*x\s*(\d{3,5})");
                if (resolutionMatch.Success)
                    info.ScreenResolution = $"{resolutionMatch.Groups[1].Value}x{resolutionMatch.Groups[2].Value}";
            }
        }
    }

    /// <summary>
    /// Each IMEI slot is filled from the first source that yields a usable value, tried in this
    /// order: dumpsys iphonesubinfo, service call output, cmd phone get-imei, then screen-read
    /// candidates. Imei1's source always overwrites ImeiSource. Imei2's source is recorded only
    /// when none is set yet, except the screen-read step, which always sets it.
    /// </summary>
    private static void ApplyImeiInfo(
        DeviceReadInfo info,
        string phoneDump,
        string rawImei1,
        string rawImei2,
        string phoneCommandImei1,
        string phoneCommandImei2,
        IReadOnlyList<string> dialerImeiCandidates)
    {
        // Extract matches by substring, so the "Device ID" search also accepts a line that
        // contains "Device ID2".
        info.Imei1 = Extract(phoneDump, "Device ID");
        info.Imei2 = Extract(phoneDump, "Device ID2");
        // An empty source here means neither slot was filled yet. Later steps test this with
        // IsUsable to decide whether Imei2 may set it.
        info.ImeiSource = IsUsable(info.Imei1) || IsUsable(info.Imei2) ? "dumpsys iphonesubinfo" : string.Empty;

        if (!IsUsable(info.Imei1))
        {
            info.Imei1 = ParseServiceCall(rawImei1);
            if (IsUsable(info.Imei1))
                info.ImeiSource = "service call iphonesubinfo";
        }
        if (!IsUsable(info.Imei2))
        {
            info.Imei2 = ParseServiceCall(rawImei2);
            if (IsUsable(info.Imei2) && !IsUsable(info.ImeiSource))
                info.ImeiSource = "service call iphonesubinfo";
        }

        if (!IsUsable(info.Imei1))
        {
            info.Imei1 = ExtractImeiNumber(phoneCommandImei1);
            if (IsUsable(info.Imei1))
                info.ImeiSource = "cmd phone get-imei";
        }
        if (!IsUsable(info.Imei2))
        {
            info.Imei2 = ExtractImeiNumber(phoneCommandImei2);
            if (IsUsable(info.Imei2) && !IsUsable(info.ImeiSource))
                info.ImeiSource = "cmd phone get-imei";
        }

        // Candidate 0 fills Imei1 and candidate 1 fills Imei2. Each fill sets the source to the
        // literal "*#06# ekran okuma".
        if (!IsUsable(info.Imei1) && dialerImeiCandidates.Count > 0)
        {
            info.Imei1 = dialerImeiCandidates[0];
            info.ImeiSource = "*#06# ekran okuma";
        }
        if (!IsUsable(info.Imei2) && dialerImeiCandidates.Count > 1)
        {
            info.Imei2 = dialerImeiCandidates[1];
            info.ImeiSource = "*#06# ekran okuma";
        }

        // If any raw telephony response carries a denial marker, the device is reported as
        // protecting the IMEI rather than simply lacking one.
        var protectedTelephonyResponse =
            IsProtectedTelephonyResponse(phoneDump)
            || IsProtectedTelephonyResponse(rawImei1)
            || IsProtectedTelephonyResponse(rawImei2)
            || IsProtectedTelephonyResponse(phoneCommandImei1)
            || IsProtectedTelephonyResponse(phoneCommandImei2);
        // When nothing was found, Imei1 becomes "Protected" or "-" and the source becomes one of
        // two literals, chosen by that flag.
        if (!IsUsable(info.Imei1))
        {
            info.Imei1 = protectedTelephonyResponse ? "Protected" : "-";
            info.ImeiSource = protectedTelephonyResponse ? "Android korumasi" : "Okunamadi";
        }
        // Imei2 is marked "Protected" only on a protected response from a device that looks
        // dual-SIM. A single-SIM device shows "-" instead.
        if (!IsUsable(info.Imei2))
            info.Imei2 = protectedTelephonyResponse && LooksLikeDualSimDevice(info) ? "Protected" : "-";
    }

    /// <summary>
    /// Builds a case-insensitive map from "key: value" lines, splitting only at the first colon so
    /// a value may contain colons. Lines without a colon, or starting with one, are skipped. A
    /// repeated key keeps its last value. Trim also removes stray carriage returns.
    /// </summary>
    private static Dictionary<string, string> ParseKeyValueLines(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            var colon = line.IndexOf(':');
            if (colon <= 0)
                continue;

            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            values[key] = value;
        }

        return values;
    }

    private static string GetValue(Dictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out var value) ? value : string.Empty;
    }

    /// <summary>
    /// Scales the level to a percentage and rounds half away from zero. For example, level 50 with
    /// scale 200 gives "%25". A level or scale of 0, or unparsable input, gives "-", so a reported
    /// 0 level also shows "-".
    /// </summary>
    private static string PercentValue(string levelRaw, string scaleRaw)
    {
        var level = ParseLong(levelRaw);
        var scale = ParseLong(scaleRaw);
        if (level <= 0 || scale <= 0)
            return "-";

        var percent = (int)Math.Round(level * 100.0 / scale, MidpointRounding.AwayFromZero);
        return $"%{percent}";
    }

    /// <summary>
    /// Reads the value as tenths of a degree. For example, 315 gives "31.5 C". Zero or negative
    /// readings give "-".
    /// </summary>
    private static string TemperatureValue(string raw)
    {
        var value = ParseLong(raw);
        if (value <= 0)
            return "-";

        return $"{(value / 10.0).ToString("0.0", CultureInfo.InvariantCulture)} C";
    }

    /// <summary>
    /// A reading below 20 is taken as volts, so 4 gives "4.0 V". A reading such as 4012 is printed
    /// as "4012 mV". Zero or unparsable input gives "-".
    /// </summary>
    private static string VoltageValue(string raw)
    {
        var value = ParseLong(raw);
        if (value <= 0)
            return "-";

        if (value < 20)
            return $"{value.ToString("0.0", CultureInfo.InvariantCulture)} V";

        if (value > 20000)
            return $"{(value / 1000.0).ToString("0", CultureInfo.InvariantCulture)} mV";

        return $"{value} mV";
    }

    /// <summary>
    /// Maps the numeric battery status codes to words. Any other non-empty text passes through
    /// unchanged, and empty text becomes "-".
    /// </summary>
    private static string BatteryStatusText(string raw)
    {
        return raw switch
        {
            "1" => "Unknown",
            "2" => "Charging",
            "3" => "Discharging",
            "4" => "Not charging",
            "5" => "Full",
            _ => FirstUsable(raw, "-")
        };
    }

    /// <summary>
    /// Maps the numeric battery health codes 1 to 7 to words, and otherwise behaves like
    /// BatteryStatusText.
    /// </summary>
    private static string BatteryHealthText(string raw)
    {
        return raw switch
        {
            "1" => "Unknown",
            "2" => "Good",
            "3" => "Overheat",
            "4" => "Dead",
            "5" => "Over voltage",
            "6" => "Unspecified failure",
            "7" => "Cold",
            _ => FirstUsable(raw, "-")
        };
    }

    /// <summary>
    /// Finds a line such as "MemTotal:  7864320 kB" and returns its number. It returns 0 when the
    /// key or the kB unit is missing.
    /// </summary>
    private static long ExtractMemInfoKb(string dump, string key)
    {
        var match = Regex.Match(dump, $@"(?im)^{Regex.Escape(key)}:\s*(\d+)\s*kB");
        return match.Success ? ParseLong(match.Groups[1].Value) : 0;
    }

    /// <summary>
    /// The (.+)$ capture can include a trailing carriage return from the raw cpuinfo text;
    /// Normalize removes it. The first usable value among repeated keys wins.
    /// </summary>
    private static string ExtractCpuInfoValue(string dump, string key)
    {
        if (string.IsNullOrWhiteSpace(dump))
            return string.Empty;

        foreach (Match match in Regex.Matches(dump, $@"(?m)^{Regex.Escape(key)}\s*:\s*(.+)$"))
        {
            var value = Normalize(match.Groups[1].Value);
            if (IsUsable(value))
                return value;
        }

        return string.Empty;
    }

    /// <summary>
    /// Sums a sysfs CPU list made of ranges and single ids. "0-3,6" gives 5 and "0-3,5-7" gives 7.
    /// A reversed range or any other token adds nothing.
    /// </summary>
    private static int CountCpuRange(string value)
    {
        if (!IsUsable(value))
            return 0;

        var total = 0;
        foreach (var rawPart in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var part = rawPart.Trim();
            var range = Regex.Match(part, @"^(\d+)\s*-\s*(\d+)$");
            if (range.Success)
            {
                var start = (int)ParseLong(range.Groups[1].Value);
                var end = (int)ParseLong(range.Groups[2].Value);
                if (end >= start)
                    total += end - start + 1;

                continue;
            }

            if (Regex.IsMatch(part, @"^\d+$"))
                total++;
        }

        return total;
    }

    /// <summary>
    /// Takes the first usable line as kHz. 2841600 gives "2.84 GHz", and 900000 is below 1 GHz, so
    /// it gives "900 MHz". Unparsable or non-positive input gives "-".
    /// </summary>
    private static string FormatCpuFrequency(string rawKhz)
    {
        var value = ParseLong(FirstUsableLine(rawKhz));
        if (value <= 0)
            return "-";

        var ghz = value / 1000.0 / 1000.0;
        if (ghz >= 1.0)
            return $"{ghz.ToString("0.##", CultureInfo.InvariantCulture)} GHz";

        var mhz = value / 1000.0;
        return $"{mhz.ToString("0", CultureInfo.InvariantCulture)} MHz";
    }

    /// <summary>
    /// Uses binary units. 7864320 kB gives "7.5 GB" and 524288 kB gives "512 MB". Zero or negative
    /// input gives "-".
    /// </summary>
    private static string FormatKilobytes(long kilobytes)
    {
        if (kilobytes <= 0)
            return "-";

        var gb = kilobytes / 1024.0 / 1024.0;
        if (gb >= 1.0)
            return $"{gb.ToString("0.##", CultureInfo.InvariantCulture)} GB";

        var mb = kilobytes / 1024.0;
        return $"{mb.ToString("0", CultureInfo.InvariantCulture)} MB";
    }

    /// <summary>
    /// Converts Unix seconds to the machine's local time. If the value is outside the range
    /// DateTimeOffset accepts, the raw text is returned instead.
    /// </summary>
    private static string FormatBuildDate(string rawUtc)
    {
        var seconds = ParseLong(rawUtc);
        if (seconds <= 0)
            return "-";

        try
        {
            var localTime = DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime();
            return localTime.ToString("dd.MM.yyyy HH:mm");
        }
        catch
        {
            return rawUtc;
        }
    }

    /// <summary>
    /// "1" and "0" map to the given words, other text passes through, and empty or unusable text
    /// becomes "-".
    /// </summary>
    private static string BoolState(string raw, string trueValue, string falseValue)
    {
        return raw switch
        {
            "1" => trueValue,
            "0" => falseValue,
            _ => FirstUsable(raw, "-")
        };
    }

    /// <summary>
    /// Joins only the usable parts and returns empty when there are none, so callers can fall back
    /// with FirstUsable.
    /// </summary>
    private static string JoinWithSlash(string first, string second)
    {
        var parts = new List<string>();
        if (IsUsable(first))
            parts.Add(first);
        if (IsUsable(second))
            parts.Add(second);

        return parts.Count == 0 ? string.Empty : string.Join(" / ", parts);
    }

    /// <summary>
    /// Returns the first usable value, trimmed, or "-" when none qualifies. Because "-" is itself
    /// unusable, chains of FirstUsable nest without a placeholder winning over a real value.
    /// </summary>
    private static string FirstUsable(params string[] values)
    {
        foreach (var value in values)
        {
            if (IsUsable(value))
                return value.Trim();
        }

        return "-";
    }

    /// <summary>
    /// Besides empty text and the "-" placeholder, it rejects "null" and "unknown" as whole values,
    /// and any text containing common shell error phrases. This way failed probes can be passed
    /// straight into fallback chains.
    /// </summary>
    private static bool IsUsable(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var trimmed = value.Trim();
        if (string.Equals(trimmed, "-", StringComparison.Ordinal))
            return false;
        if (string.Equals(trimmed, "null", StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.Equals(trimmed, "unknown", StringComparison.OrdinalIgnoreCase))
            return false;
        if (trimmed.Contains("no such file", StringComparison.OrdinalIgnoreCase))
            return false;
        if (trimmed.Contains("not found", StringComparison.OrdinalIgnoreCase))
            return false;
        if (trimmed.Contains("permission denied", StringComparison.OrdinalIgnoreCase))
            return false;
        if (trimmed.Contains("inaccessible or not found", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// True when the scsi_device listing has at least one usable line, meaning at least one SCSI
    /// device entry exists.
    /// </summary>
    private static bool HasScsiDevice(string value)
    {
        return value.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Any(IsUsable);
    }

    /// <summary>
    /// Trims each line and returns the first usable one, so multi-line probe output collapses to a
    /// single value. Returns empty when no line qualifies.
    /// </summary>
    private static string FirstUsableLine(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .FirstOrDefault(IsUsable) ?? string.Empty;
    }

    /// <summary>
    /// Cleans sysfs text by removing NUL bytes, turning tabs into spaces, collapsing runs of
    /// whitespace and trimming surrounding dashes, spaces and quotes. Unusable input becomes empty.
    /// </summary>
    private static string NormalizeStorageText(string value)
    {
        if (!IsUsable(value))
            return string.Empty;

        var cleaned = value.Replace("\0", string.Empty).Replace("\t", " ").Trim();
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();
        return cleaned.Trim('-', ' ', '\'', '"');
    }

    /// <summary>
    /// Returns the cleaned model, or empty if the text names a storage controller, such as a
    /// host-controller node, rather than a chip.
    /// </summary>
    private static string NonControllerStorageModel(string value)
    {
        var text = NormalizeStorageText(value);
        return IsStorageControllerName(text) ? string.Empty : text;
    }

    private static bool IsStorageControllerName(string value)
    {
        if (!IsUsable(value))
            return false;

        var trimmed = value.Trim();
        return trimmed.EndsWith(".ufshc", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("ufshc", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("ufshci", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("bootdevice", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("boot-device", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("ufs-host", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("ufs_host", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("controller", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each hint line is "path=value". The outer loop runs over the preferred names, so priority
    /// comes from name order, not line order. A path matches only when its last segment equals the
    /// name, and values that are controller names, "ufs", "scsi" or "0" are passed over.
    /// </summary>
    private static string ExtractStorageHintValue(string hints, params string[] preferredNames)
    {
        if (string.IsNullOrWhiteSpace(hints))
            return string.Empty;

        var entries = hints.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Contains('='))
            .ToList();

        foreach (var preferred in preferredNames)
        {
            foreach (var entry in entries)
            {
                var separator = entry.IndexOf('=');
                // Entries with an empty path or an empty value are skipped.
                if (separator <= 0 || separator >= entry.Length - 1)
                    continue;

                var path = entry[..separator];
                var value = NormalizeStorageText(entry[(separator + 1)..]);
                if (!PathTailMatches(path, preferred))
                    continue;
                if (!IsUsable(value) || IsStorageControllerName(value)
                    || string.Equals(value, "ufs", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, "scsi", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, "0", StringComparison.OrdinalIgnoreCase))
                    continue;

                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads the "name=resolved path" lines of the block inventory. Any sd device or any mention of
    /// ufs or scsi counts as SCSI/UFS, and this is checked before mmcblk entries.
    /// </summary>
    private static string ExtractStorageBus(string blockDeviceInventory)
    {
        if (string.IsNullOrWhiteSpace(blockDeviceInventory))
            return string.Empty;

        var lines = blockDeviceInventory.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .ToList();

        if (lines.Any(x =>
                x.Contains("ufs", StringComparison.OrdinalIgnoreCase)
                || x.Contains("scsi", StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(x, @"(?i)^sd[a-z]=")))
            return "SCSI/UFS";

        if (lines.Any(x => Regex.IsMatch(x, @"(?i)^mmcblk\d+=")))
            return "MMC/eMMC";

        return string.Empty;
    }

    /// <summary>
    /// The value is captured lazily up to the next Vendor, Model, Rev, Type or ANSI label, or to
    /// the end of the line. On "Vendor: ABC  Model: XYZ 123  Rev: 0100", Model yields "XYZ 123".
    /// Only the first match is used.
    /// </summary>
    private static string ExtractProcScsiField(string dump, string field)
    {
        if (string.IsNullOrWhiteSpace(dump) || string.IsNullOrWhiteSpace(field))
            return string.Empty;

        var match = Regex.Match(
            dump,
            $@"(?im)\b{Regex.Escape(field)}:\s*(.+?)(?=\s+\b(?:Vendor|Model|Rev|Type|ANSI)\s*:|$)");
        return match.Success ? NormalizeStorageText(match.Groups[1].Value) : string.Empty;
    }

    /// <summary>
    /// Short hex IDs are compared without a 0x prefix or leading zeros. For example, "0x01CE"
    /// reduces to "1ce" and maps to Samsung. Unmatched IDs and non-hex text return the cleaned text
    /// unchanged.
    /// </summary>
    private static string NormalizeUfsManufacturerId(string value)
    {
        var text = NormalizeStorageText(value);
        if (!IsUsable(text))
            return string.Empty;

        if (Regex.IsMatch(text, "^(?:0x)?[0-9a-f]{1,4}$", RegexOptions.IgnoreCase))
        {
            var hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text;
            hex = hex.TrimStart('0');
            if (hex.Length == 0)
                hex = "0";

            return hex.ToLowerInvariant() switch
            {
                "1ce" => "Samsung",
                "1ad" => "SK hynix",
                _ => text
            };
        }

        return text;
    }

    /// <summary>
    /// A "Permission denied" anywhere in the probe or hint dumps gives the first note. A UFS device
    /// with no model, vendor or serial gives the second note. Otherwise the result is "-".
    /// </summary>
    private static string ResolveStorageAccessNote(
        string samsungUfsDescriptorProbe,
        string ufsDescriptorHints,
        string ufsClassHints,
        string ufsSysfsHints,
        bool hasUfsSignal,
        string storageModel,
        string storageVendor,
        string storageSerial)
    {
        var combined = string.Join("\n", new[]
        {
            samsungUfsDescriptorProbe,
            ufsDescriptorHints,
            ufsClassHints,
            ufsSysfsHints
        });

        if (combined.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
            return "UFS descriptor mevcut ancak Android/SELinux ADB shell erisimini engelliyor.";

        if (hasUfsSignal && !IsUsable(storageModel) && !IsUsable(storageVendor) && !IsUsable(storageSerial))
            return "UFS marka/model descriptor bilgisi bu firmware tarafindan ADB uzerinden paylasilmiyor.";

        return "-";
    }

    /// <summary>
    /// Matches only a whole final path segment. "/x/product_name" matches "product_name" but not
    /// "name", because the character before "name" is an underscore rather than a slash.
    /// </summary>
    private static bool PathTailMatches(string path, string name)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(name))
            return false;

        var normalizedPath = path.Replace('\\', '/').TrimEnd('/');
        return normalizedPath.EndsWith($"/{name}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds a 0x prefix and compares exact strings. "15" becomes "0x15" and maps, but a padded form
    /// such as "0x000015" matches nothing and is returned as given.
    /// </summary>
    private static string NormalizeMmcManufacturerId(string value)
    {
        if (!IsUsable(value))
            return string.Empty;

        var normalized = value.Trim().ToLowerInvariant();
        normalized = normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? normalized : $"0x{normalized}";

        return normalized switch
        {
            "0x02" => "SanDisk",
            "0x11" => "Toshiba/Kioxia",
            "0x13" => "Micron",
            "0x15" => "Samsung",
            "0x45" => "SanDisk",
            "0x70" => "Kingston",
            "0x90" => "SK hynix",
            "0x98" => "Toshiba/Kioxia",
            "0xfe" => "Micron",
            _ => value
        };
    }

    /// <summary>
    /// Guesses the vendor from a name contained in the model or from part-number prefixes, checked
    /// in the order written. The first rule that matches decides, and empty is returned when none
    /// applies.
    /// </summary>
    private static string InferStorageVendor(string model)
    {
        if (!IsUsable(model))
            return string.Empty;

        var trimmed = model.Trim();
        if (trimmed.Contains("samsung", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("KL", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("KLU", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("KM", StringComparison.OrdinalIgnoreCase))
            return "Samsung";

        if (trimmed.Contains("hynix", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("H9", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("H28", StringComparison.OrdinalIgnoreCase))
            return "SK hynix";

        if (trimmed.Contains("kioxia", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("toshiba", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("THG", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("THU", StringComparison.OrdinalIgnoreCase))
            return "Kioxia/Toshiba";

        if (trimmed.Contains("micron", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("MT", StringComparison.OrdinalIgnoreCase))
            return "Micron";

        if (trimmed.Contains("sandisk", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("wdc", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("SD", StringComparison.OrdinalIgnoreCase))
            return "SanDisk/Western Digital";

        if (trimmed.Contains("foresee", StringComparison.OrdinalIgnoreCase))
            return "Foresee";

        if (trimmed.Contains("ymtc", StringComparison.OrdinalIgnoreCase))
            return "YMTC";

        return string.Empty;
    }

    /// <summary>
    /// Removes carriage returns and trims. Null or whitespace input becomes empty.
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.Replace("\r", string.Empty).Trim();
    }

    /// <summary>
    /// Parses with NumberStyles.Any under the invariant culture. Null, unparsable or overflowing
    /// input yields 0, which most callers treat as missing.
    /// </summary>
    private static long ParseLong(string value)
    {
        return long.TryParse(value?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;
    }

    /// <summary>
    /// Uses reflection over every public string property of DeviceReadInfo, trimming usable values
    /// and replacing the rest with "-". Non-string properties are left untouched.
    /// </summary>
    private static void NormalizeFields(DeviceReadInfo info)
    {
        foreach (var prop in typeof(DeviceReadInfo).GetProperties())
        {
            if (prop.PropertyType != typeof(string))
                continue;

            var value = prop.GetValue(info) as string;
            prop.SetValue(info, FirstUsable(value ?? string.Empty, "-"));
        }
    }

    /// <summary>
    /// Returns the text between the first and second "=" on the first line containing the key,
    /// ignoring case. Returns empty when no such line has an "=".
    /// </summary>
    private static string Extract(string text, string key)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        foreach (var line in text.Split('\n', StringSplitOptions.None))
        {
            if (!line.Contains(key, StringComparison.OrdinalIgnoreCase))
                continue;

            var parts = line.Split('=', StringSplitOptions.None);
            if (parts.Length > 1)
                return parts[1].Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Getprop lines look like "[key]: [value]", and the second bracket group is taken, so
    /// "[ro.boot.hwversion]: [1.0]" gives "1.0". If that fails, the text after the first colon is
    /// used with the brackets trimmed. Keys are tried in the given order, and any line containing
    /// the key as a substring matches.
    /// </summary>
    private static string ExtractPropertyValue(string dump, params string[] keys)
    {
        if (string.IsNullOrWhiteSpace(dump))
            return string.Empty;

        var lines = dump.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var key in keys)
        {
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (!line.Contains(key, StringComparison.OrdinalIgnoreCase))
                    continue;

                var matches = Regex.Matches(line, @"\[(.*?)\]");
                if (matches.Count >= 2)
                {
                    var value = Normalize(matches[1].Groups[1].Value);
                    if (IsUsable(value))
                        return value;
                }

                var colon = line.IndexOf(':');
                if (colon > 0)
                {
                    var value = Normalize(line[(colon + 1)..].Trim().Trim('[', ']'));
                    if (IsUsable(value))
                        return value;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads IMEIs from the screen. It wakes the device, opens the dialer with the code, dumps the
    /// UI hierarchy and scans it for numbers. If that finds nothing, it presses call and types the
    /// code, and then tries the settings screens. Exceptions are swallowed, and two BACK presses
    /// always try to leave the screens. Up to two candidates are returned.
    /// </summary>
    private static IReadOnlyList<string> ReadImeiFromDialerScreen(Func<string, string> shell)
    {
        var candidates = new List<string>();
        try
        {
            shell("input keyevent KEYCODE_WAKEUP >/dev/null 2>&1");
            // The pause gives the dialer time to draw before the UI is dumped.
            shell("am start -a android.intent.action.DIAL -d tel:%2A%2306%23 >/dev/null 2>&1");
            Thread.Sleep(1400);

            // The compressed dump is tried first, and the full dump only when it yields nothing.
            CollectImeiCandidates(candidates, shell("uiautomator dump --compressed /dev/stdout 2>/dev/null"));
            if (candidates.Count == 0)
                CollectImeiCandidates(candidates, shell("uiautomator dump /dev/stdout 2>/dev/null"));

            if (candidates.Count == 0)
            {
                shell("input keyevent KEYCODE_CALL >/dev/null 2>&1");
                Thread.Sleep(500);
                shell("input text '*#06#' >/dev/null 2>&1");
                Thread.Sleep(1400);
                CollectImeiCandidates(candidates, shell("uiautomator dump --compressed /dev/stdout 2>/dev/null"));
                if (candidates.Count == 0)
                    CollectImeiCandidates(candidates, shell("uiautomator dump /dev/stdout 2>/dev/null"));
            }

            if (candidates.Count == 0)
                CollectImeiFromDeviceInfoSettings(candidates, shell);
        }
        catch
        {
        }
        finally
        {
            try
            {
                shell("input keyevent KEYCODE_BACK >/dev/null 2>&1");
                Thread.Sleep(200);
                shell("input keyevent KEYCODE_BACK >/dev/null 2>&1");
            }
            catch
            {
            }
        }

        return candidates;
    }

    /// <summary>
    /// Opens each settings intent in turn and alternates UI dumps with upward swipes, up to five
    /// rounds, until two candidates are found. Once any candidate exists, it stops trying further
    /// intents.
    /// </summary>
    private static void CollectImeiFromDeviceInfoSettings(ICollection<string> candidates, Func<string, string> shell)
    {
        var intents = new[]
        {
            "android.settings.DEVICE_INFO_SETTINGS",
            "android.settings.MY_DEVICE_INFO",
            "android.settings.SETTINGS"
        };

        foreach (var intent in intents)
        {
            try
            {
                shell($"am start -a {intent} >/dev/null 2>&1");
                Thread.Sleep(900);

                for (var i = 0; i < 5 && candidates.Count < 2; i++)
                {
                    CollectImeiCandidates(candidates, shell("uiautomator dump --compressed /dev/stdout 2>/dev/null"));
                    if (candidates.Count >= 2)
                        break;

                    CollectImeiCandidates(candidates, shell("uiautomator dump /dev/stdout 2>/dev/null"));
                    if (candidates.Count >= 2)
                        break;

                    shell("input swipe 500 1500 500 450 350 >/dev/null 2>&1");
                    Thread.Sleep(350);
                }
            }
            catch
            {
            }

            if (candidates.Count > 0)
                return;
        }
    }

    /// <summary>
    /// The UI dump is XML, so entities are decoded first. The regex finds 14 to 17 digits,
    /// optionally separated by spaces, hyphens or dots, and not touching other digits. Only the
    /// digits are kept and checked, duplicates are ignored, and collection stops at two.
    /// </summary>
    private static void CollectImeiCandidates(ICollection<string> candidates, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        var htmlDecoded = WebUtility.HtmlDecode(text);
        foreach (Match match in Regex.Matches(htmlDecoded, @"(?<!\d)(?:\d[\s\-\.]*){14,17}(?!\d)"))
        {
            var digits = new string(match.Value.Where(char.IsDigit).ToArray());
            if (!LooksLikeImei(digits))
                continue;

            if (!candidates.Contains(digits))
                candidates.Add(digits);

            if (candidates.Count >= 2)
                return;
        }
    }

    /// <summary>
    /// Requires 14 to 17 digits, not all the same. Only 15-digit values must also pass the Luhn
    /// check.
    /// </summary>
    private static bool LooksLikeImei(string digits)
    {
        if (digits.Length is < 14 or > 17)
            return false;

        if (digits.All(x => x == digits[0]))
            return false;

        return digits.Length != 15 || PassesLuhn(digits);
    }

    /// <summary>
    /// Walks from the rightmost digit and doubles every second one, subtracting 9 when the result
    /// is over 9. For example, a 7 doubled is 14, which becomes 5. The number is valid when the
    /// total is a multiple of 10.
    /// </summary>
    private static bool PassesLuhn(string digits)
    {
        var sum = 0;
        var doubleDigit = false;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            var value = digits[i] - '0';
            if (doubleDigit)
            {
                value *= 2;
                if (value > 9)
                    value -= 9;
            }

            sum += value;
            doubleDigit = !doubleDigit;
        }

        return sum % 10 == 0;
    }

    /// <summary>
    /// Turns the hex dump printed by service call into the digits it carries. Every non-digit
    /// character is dropped, and any failure returns empty. For example, the word 00310033 is
    /// swapped to 00330031, giving bytes 00 33 00 31 and the digits "31".
    /// </summary>
    private static string ParseServiceCall(string raw)
    {
        try
        {
            // Only 8-digit hex data words are decoded, two hex characters per byte. Each word's
            // 16-bit halves are swapped so that its low character comes first.
            var hex = raw.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => Regex.IsMatch(x, "^[0-9a-f]{8}$", RegexOptions.IgnoreCase))
                .Select(x => x.Substring(4, 4) + x.Substring(0, 4))
                .ToList();

            var bytes = hex.SelectMany(h =>
                Enumerable.Range(0, h.Length / 2)
                    .Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16))).ToArray();

            // Decoding as ASCII and keeping only digits discards the NUL padding, quotes and dots
            // that the dump's text column would show.
            var text = System.Text.Encoding.ASCII.GetString(bytes);
            return new string(text.Where(char.IsDigit).ToArray());
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the first standalone run of 14 to 17 digits, or empty.
    /// </summary>
    private static string ExtractImeiNumber(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var match = Regex.Match(value, @"\b\d{14,17}\b");
        return match.Success ? match.Value : string.Empty;
    }

    /// <summary>
    /// Looks for permission or security error text, or the literal fffffffc, in a raw telephony
    /// response.
    /// </summary>
    private static bool IsProtectedTelephonyResponse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return value.Contains("permission denied", StringComparison.OrdinalIgnoreCase)
               || value.Contains("SecurityException", StringComparison.OrdinalIgnoreCase)
               || value.Contains("not phone/system UID", StringComparison.OrdinalIgnoreCase)
               || value.Contains("fffffffc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Treats a comma in the SIM state, network type or operator name as a sign of more than one
    /// SIM. These fields are set by propAny before ApplyImeiInfo runs, so they are never null here.
    /// </summary>
    private static bool LooksLikeDualSimDevice(DeviceReadInfo info)
    {
        return info.SimState.Contains(',', StringComparison.Ordinal)
               || info.NetworkType.Contains(',', StringComparison.Ordinal)
               || info.OperatorName.Contains(',', StringComparison.Ordinal);
    }
}
