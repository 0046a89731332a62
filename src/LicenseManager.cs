/*
 * Enforces activation-card licensing. Each card is Base64 text holding colon-separated edition,
 * expiry, creation and optional machine fields, followed by an ECDSA P-256 signature that is
 * checked against the embedded public key. TryActivate validates one card and appends its decoded
 * text to license.dat. It then rewrites the first line as an aggregate of the cumulative expiry,
 * the C: volume serial and an embedded check timestamp. IsActivated re-verifies every stored card,
 * drops invalid or expired ones, recomputes expiry from the card lines, and rejects a clock that
 * reads earlier than the embedded stamp, last_check.dat or the first successful check in this
 * process. EnsureActivated wraps it as a throwing gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace ZhuBaoTool
{
    /// <summary>激活卡授权管理器</summary>
    internal static class LicenseManager
    {
        // ECC P-256 公钥（SubjectPublicKeyInfo 格式，从 license_public.pem 内嵌）
        private const string PubKeyB64 =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyktpVFQ5adA8xMBJcGRNEPcD8O9p14BQzDpDfyijZfOm69HfSwGEUcSU8HAUV/VdsfwoGNbjsFV5A2YXTGV6vA==";

        /// <summary>
        /// Every card's first field must equal this edition; TryActivate and IsActivated both
        /// reject any other value.
        /// </summary>
        private const string LicenseEdition = "complete";
        private const string LicenseFileName = "license.dat";

        /// <summary>
        /// Holds the UTC time of the first successful IsActivated call in this process. Later calls
        /// and EnsureActivated fail if the clock then reads earlier than this value.
        /// </summary>
        private static System.DateTime _startupTime = System.DateTime.MinValue;
        private static bool _startupInitialized = false;

        /// <summary>
        /// Creates the data folder on every access, so callers can read or write the file without
        /// checking that the directory exists.
        /// </summary>
        private static string LicenseFilePath
        {
            get
            {
                string dir = AppPaths.DataRoot;
                System.IO.Directory.CreateDirectory(dir);
                return System.IO.Path.Combine(dir, LicenseFileName);
            }
        }

        /// <summary>
        /// Stores the UTC time of the latest successful check. It is read once per process to catch
        /// a clock set back between runs.
        /// </summary>
        private static string LastCheckFilePath
        {
            get
            {
                string dir = AppPaths.DataRoot;
                System.IO.Directory.CreateDirectory(dir);
                return System.IO.Path.Combine(dir, "last_check.dat");
            }
        }

        /// <summary>判断是否需要小时级别续期精度（卡密中含 ':yyyy-MM-ddTHHmm:' 时返回 true）</summary>
        private static bool HasHourPrecision(string dateTimeStr)
        {
            // "permanent" is 9 characters, so a permanent aggregate counts as day-level. Card
            // dates written as "yyyy-MM-ddTHHmm" are 15 characters and count as hour-level.
            return dateTimeStr.Length > 10; // "yyyy-MM-dd HH:mm" 恒为 16，"yyyy-MM-dd" 恒为 10
        }

        /// <summary>检查软件是否已被激活且当前在有效期内</summary>
        public static bool IsActivated()
        {
            string path = LicenseFilePath;
            if (!File.Exists(path)) return false;

            try
            {
                // ReadLicenseLines drops blank lines, so index 0 is the aggregate line and each
                // later line is one decoded card as TryActivate stored it.
                var cardLines = ReadLicenseLines();
                if (cardLines.Count < 2) return false; // 首行是聚合行，第二行起才是卡密

                // ---- 预扫描阶段：验签 + 机器码验证 + 收集元数据（不做过滤） ----
                string aggLine = cardLines[0];

                // 提取并逐次校验上次激活的时间戳
                DateTime? lastCheckTs = ExtractEmbeddedCheckTime(aggLine);
                // The stamp must be removed first. ReadMachineCode reads the text after the last
                // colon, and with the "|yyyyMMddHHmm" suffix still attached that field would not
                // be 8 characters long.
                aggLine = StripEmbeddedCheckTime(aggLine);
                string? lineMachineCode = ReadMachineCode(aggLine);

                // An aggregate without an 8-character trailing field carries no binding, so the
                // comparison is skipped. Otherwise the full 8-hex serial must match exactly.
                if (lineMachineCode != null)
                {
                    string currentVol = GetVolumeSerial();
                    if (lineMachineCode != currentVol) return false;
                }

                // validLines starts with the aggregate (without its stamp) and gains each card
                // that survives the checks. hasInvalidLines marks that the file must be rewritten
                // without the dropped lines.
                bool hasInvalidLines = false;
                var validLines = new List<string> { aggLine };

                // 预扫描判断是否为小时级精度（用于正确处理聚合行）
                bool aggHourPrecision = HasHourPrecision(StripMachineCode(aggLine));

                // Expiry is rebuilt from the cards alone, starting at now (hour precision) or
                // today's UTC midnight. Here the date stored in the aggregate only decides which
                // precision is used.
                DateTime expiry = aggHourPrecision ? DateTime.UtcNow : DateTime.UtcNow.Date;
                for (int i = 1; i < cardLines.Count; i++)
                {
                    // The signature is split off at the last colon, so data keeps its own colons
                    // and is verified as exactly the text the card was signed over.
                    var (data, sig) = ParseCardLine(cardLines[i]);
                    if (data == null || sig == null ||
                        !VerifySignature(data, sig))
                    {
                        hasInvalidLines = true;
                        continue;
                    }

                    string[] parts = data.Split(':');
                    if (parts.Length < 1 || parts[0] != LicenseEdition)
                    {
                        hasInvalidLines = true;
                        continue;
                    }

                    // 跳过已过期的卡密行（用卡密自身的返卡时间判断，而非当前 aggLine）
                    if (parts.Length >= 2 && parts[1] != "permanent")
                    {
                        // A card counts as expired only if its date parses and lies in the past.
                        // An unparsable date does not drop the line here.
                        bool cardExpired = false;
                        if (HasHourPrecision(parts[1]))
                        {
                            if (DateTime.TryParseExact(parts[1], "yyyy-MM-ddTHHmm",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var cardExpiry) && cardExpiry < DateTime.UtcNow)
                                cardExpired = true;
                        }
                        else
                        {
                            // Day-level card dates are compared by calendar day, so a card ending
                            // today still counts until the UTC date changes.
                            if (DateTime.TryParse(parts[1], out var cardExpiryDate))
                            {
                                DateTime cardExpiryNorm = cardExpiryDate.Date;
                                DateTime todayNorm = DateTime.UtcNow.Date;
                                if (cardExpiryNorm < todayNorm) cardExpired = true;
                            }
                        }
                        if (cardExpired)
                        {
                            hasInvalidLines = true;
                            continue;
                        }
                    }

                    // Surviving cards are kept in file order and are written back unchanged if any
                    // other line was dropped.
                    validLines.Add(cardLines[i]);

                    // 从有效卡密行（parts[1] != "permanent"）取 expiry
                    if (parts.Length >= 2 && parts[1] == "permanent")
                    {
                        expiry = DateTime.MaxValue;
                    }
                    else if (parts.Length >= 3)
                    {
                        if (HasHourPrecision(parts[1]))
                        {
                            // 小时级别：parts[1] 为 ISO 8601 格式（带 T），按原始时间差计算
                            if (DateTime.TryParseExact(parts[1], "yyyy-MM-ddTHHmm",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var expDt) &&
                                DateTime.TryParseExact(parts[2], "yyyy-MM-ddTHHmm",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var creDt))
                            {
                                // Each hour-level card adds its own span (expiry minus creation)
                                // to the later of the running expiry and now. For example, two
                                // 24-hour cards checked now give now plus 48 hours.
                                TimeSpan span = expDt - creDt;
                                if (span > TimeSpan.Zero)
                                {
                                    expiry = (expiry > DateTime.UtcNow ? expiry : DateTime.UtcNow).Add(span);
                                }
                            }
                        }
                        else
                        {
                            // 天数级别
                            if (DateTime.TryParse(parts[1], out var expDate) &&
                                DateTime.TryParse(parts[2], out var creDate))
                            {
                                // Example: expiry 2025-03-31 with creation 2025-03-01 gives 30
                                // days. Starting from a running expiry of today this yields today
                                // plus 30, and a second such card makes it today plus 60.
                                int cardDays = (int)(expDate.Date - creDate.Date).TotalDays;
                                if (cardDays > 0)
                                {
                                    // With an hour-level aggregate, "today" is the exact current
                                    // time, so day cards are added onto a precise instant rather
                                    // than midnight.
                                    DateTime today = aggHourPrecision ? DateTime.UtcNow : DateTime.UtcNow.Date;
                                    DateTime baseDate = expiry > today ? expiry : today;
                                    expiry = baseDate.AddDays(cardDays);
                                }
                            }
                        }
                    }
                }

                // 内嵌时间戳晚于当前时间则拒绝（时间回调）
                if (lastCheckTs.HasValue && lastCheckTs.Value > DateTime.UtcNow) return false;

                // 验证逻辑跑完后修剪聚合行并写回（无论是否过期）
                if (validLines.Count < 2)
                {
                    // Reached when no card line survived. The file holds nothing usable, so it is
                    // removed and the next TryActivate starts a fresh aggregate.
                    File.Delete(path); // 验签全部失败 → 清理无效文件
                    return false;
                }

                // The aggregate gets a fresh stamp, but it reaches disk only when hasInvalidLines
                // triggers the rewrite below.
                validLines[0] = AppendEmbeddedCheckTime(aggLine);
                if (hasInvalidLines)
                {
                    File.WriteAllLines(path, validLines, System.Text.Encoding.UTF8);
                }

                // Day-level licences stay active through the whole expiry day; hour-level ones end
                // at the exact minute.
                bool isActive = aggHourPrecision ? DateTime.UtcNow <= expiry : DateTime.UtcNow.Date <= expiry.Date;

                // 激活状态明确为 false 时直接返回，避免执行后续的时钟每日写回操作
                if (!isActive) return false;

                // 启动自检（检测时间回调）
                if (_startupInitialized)
                {
                    // Within one process, a clock earlier than the first successful check means
                    // the time was set back.
                    if (DateTime.UtcNow < _startupTime) return false;
                }
                else
                {
                    // Only the first successful call in a process reads last_check.dat. A stored
                    // time later than now counts as a clock set back between runs.
                    string lastCheckPath = LastCheckFilePath;
                    if (File.Exists(lastCheckPath) &&
                        DateTime.TryParse(File.ReadAllText(lastCheckPath, System.Text.Encoding.UTF8).Trim(), out var lastCheck))
                    {
                        if (lastCheck > DateTime.UtcNow) return false;
                    }
                    _startupTime = DateTime.UtcNow;
                    _startupInitialized = true;
                }

                // Failures writing the check file are ignored, so they do not turn an active
                // licence into a failed check.
                try { File.WriteAllText(LastCheckFilePath, DateTime.UtcNow.ToString("yyyy-MM-ddTHHmm"), System.Text.Encoding.UTF8); } catch { }
                return true;
            }
            catch
            {
                // Any exception during parsing, date arithmetic or file access is reported as not
                // activated.
                return false;
            }
        }

        /// <summary>激活：传入单条卡密字符串，验证后追加到 license.dat，返回 null 表示成功，否则返回错误信息</summary>
        public static string? TryActivate(string cardKey)
        {
            if (string.IsNullOrWhiteSpace(cardKey)) return "卡密不能为空。";

            try
            {
                // Maps URL-safe Base64 ('-', '_') to the standard alphabet and strips a BOM. It
                // then drops every character outside the Base64 alphabet, such as spaces or line
                // breaks picked up when pasting.
                string key = cardKey.Trim().TrimStart('\uFEFF').Replace('-', '+').Replace('_', '/');
                var sb = new System.Text.StringBuilder(key.Length);
                foreach (char c in key)
                {
                    if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                        (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '=')
                        sb.Append(c);
                }
                string b64 = sb.ToString();
                // Restores padding. A 10-character body needs (4 - 10 % 4) % 4 = 2 '=' characters;
                // a 12-character one needs none.
                int padNeeded = (4 - b64.Length % 4) % 4;
                if (padNeeded > 0) b64 = b64.PadRight(b64.Length + padNeeded, '=');

                // Invalid Base64 throws FormatException, which is caught below with its own
                // message.
                var bytes = Convert.FromBase64String(b64);
                string decoded = System.Text.Encoding.UTF8.GetString(bytes);

                // 格式：edition:expiryDate:creationDate:machineCode(4hex):signature
                //      或 edition:expiryDate:creationDate:signature（兼容旧卡密）
                //      或 edition:permanent:machineCode(4hex):signature
                //      或 edition:permanent:signature（兼容旧卡密）
                var (cardEdition, expiryRaw, creOrMC, machineCodeH4, sigB64) = ParseCardEntry(decoded);

                if (expiryRaw == null || sigB64 == null) return "卡密格式无效。";

                string edition = cardEdition;

                if (edition != LicenseEdition) return "卡密版本不匹配，请使用对应版本的卡密。";

                // Rebuilds the signed text from the parsed fields. It equals the decoded card
                // minus its trailing ":signature".
                string signedData = BuildSignedData(edition, expiryRaw!, creOrMC, machineCodeH4);
                if (!VerifySignature(signedData, sigB64)) return "卡密无效或已被篡改。";

                // 校验卡密是否绑定到当前机器（机器码从盘符序列号自动读取，4 Hex）
                if (machineCodeH4 != null)
                {
                    string currentFullMC = GetVolumeSerial();
                    // Cards carry only the last 4 hex digits of the serial, compared
                    // case-insensitively. For example, serial 1A2B3C4D accepts a card bound to
                    // "3c4d".
                    string currentMachineCodeH4 = currentFullMC.Length >= 4 ? currentFullMC.Substring(currentFullMC.Length - 4) : currentFullMC;
                    if (!machineCodeH4.Equals(currentMachineCodeH4, StringComparison.OrdinalIgnoreCase))
                    {
                        return "卡密与当前机器不匹配。";
                    }
                }

                var existing = ReadLicenseLines();
                // The whole decoded card text is the duplicate key, so an identical card cannot be
                // applied twice.
                if (existing.Contains(decoded)) return "该卡密已激活过，不能重复使用。";
                // An aggregate that reads "permanent" once its stamp and serial are removed blocks
                // any further card.
                if (existing.Count > 0 && StripMachineCode(StripEmbeddedCheckTime(existing[0])) == "permanent") return "已永久激活，无法继续累加。";

                // 永久卡密直接覆盖
                if (expiryRaw == "permanent")
                {
                    // A permanent card replaces the aggregate with "permanent:<serial>|stamp" and
                    // keeps all earlier card lines after it.
                    string permLine = AppendEmbeddedCheckTime("permanent:" + GetVolumeSerial());
                    var newPermList = new List<string> { permLine };
                    for (int i = 1; i < existing.Count; i++) newPermList.Add(existing[i]);
                    newPermList.Add(decoded);
                    File.WriteAllLines(LicenseFilePath, newPermList, System.Text.Encoding.UTF8);
                    return null;
                }

                // 非永久卡密：解析到期值和本卡天数
                DateTime newExpiry = default, newCreation = default;
                bool newIsHourPrecision = HasHourPrecision(expiryRaw);
                if (newIsHourPrecision)
                {
                    // Hour-level expiry must be in yyyy-MM-ddTHHmm and is read as UTC. A past
                    // value is refused before any span is computed.
                    if (!DateTime.TryParseExact(expiryRaw, "yyyy-MM-ddTHHmm",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out newExpiry))
                        return "卡密数据损坏。";
                    // 先拦已过期的到期值
                    if (DateTime.UtcNow > newExpiry) return "卡密已过期。";
                }
                else
                {
                    // Day-level expiry is parsed with current-culture rules and is refused only
                    // after its whole UTC day has passed.
                    if (!DateTime.TryParse(expiryRaw, out newExpiry))
                        return "卡密数据损坏。";
                    if (DateTime.UtcNow.Date > newExpiry.Date) return "卡密已过期。";
                }

                // calculate cardDays
                int cardDays;
                TimeSpan cardTimeSpan;
                if (newIsHourPrecision)
                {
                    // The card's length is expiry minus creation. If creation is missing or
                    // unparsable, the time remaining until expiry is used instead.
                    if (creOrMC != null && DateTime.TryParseExact(creOrMC, "yyyy-MM-ddTHHmm",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out newCreation))
                        cardTimeSpan = newExpiry - newCreation;
                    else
                        cardTimeSpan = newExpiry - DateTime.UtcNow;
                    if (cardTimeSpan <= TimeSpan.Zero)
                        return "卡密已过期。";
                }
                else
                {
                    // Example: expiry 2025-03-31 with creation 2025-03-01 gives 30 days, which
                    // becomes a 30-day TimeSpan for the shared accumulation below.
                    if (creOrMC != null && DateTime.TryParse(creOrMC, out newCreation))
                        cardDays = (int)(newExpiry.Date - newCreation.Date).TotalDays;
                    else
                        cardDays = (int)(newExpiry.Date - DateTime.UtcNow.Date).TotalDays;
                    if (cardDays <= 0)
                        return "卡密已过期。";
                    cardTimeSpan = TimeSpan.FromDays(cardDays);
                }

                string cumulativeLine;
                if (expiryRaw == "permanent")
                {
                    cumulativeLine = AppendEmbeddedCheckTime("permanent:" + GetVolumeSerial());
                }
                else
                {
                    string mc = GetVolumeSerial();
                    // The first card sets the aggregate directly to its own expiry plus the
                    // serial, e.g. "2025-03-31:1A2B3C4D|stamp".
                    if (existing.Count == 0)
                    {
                        cumulativeLine = AppendEmbeddedCheckTime(newIsHourPrecision
                            ? newExpiry.ToString("yyyy-MM-dd HH:mm") + ":" + mc
                            : newExpiry.Date.ToString("yyyy-MM-dd") + ":" + mc);
                    }
                    else
                    {
                        // The stored aggregate is unwrapped from its stamp and serial before its
                        // date is read.
                        string aggLine = StripEmbeddedCheckTime(existing[0]);
                        aggLine = StripMachineCode(aggLine);
                        DateTime baseDate;
                        // Extension starts from the later of the stored expiry and now. Unused
                        // time is kept, and time already past is not added back.
                        if (HasHourPrecision(aggLine))
                        {
                            // 小时级聚合行："2026-07-03 07:29" → 保留到期时间分钟级精度
                            baseDate = DateTime.TryParseExact(aggLine, "yyyy-MM-dd HH:mm",
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                                out var aggDt)
                                ? (aggDt > DateTime.UtcNow ? aggDt : DateTime.UtcNow)
                                : DateTime.UtcNow;
                        }
                        else
                        {
                            if (aggLine == "permanent") return "已永久激活，无法继续累加。";
                            // 天数级聚合行：取现存到期时间（对齐当日 23:59）
                            if (DateTime.TryParse(aggLine, out var aggDate))
                                baseDate = new DateTime(aggDate.Year, aggDate.Month, aggDate.Day, 23, 59, 0, DateTimeKind.Utc);
                            else
                                baseDate = DateTime.UtcNow;
                            // Day-level aggregates are treated as ending at 23:59 UTC on their
                            // date. A stored 2025-03-31 plus a 30-day card gives a new date of
                            // 2025-04-30, provided 2025-03-31 23:59 is still in the future.
                            baseDate = baseDate > DateTime.UtcNow ? baseDate : DateTime.UtcNow;
                        }
                        // The rebuilt aggregate takes the new card's precision, so an hour card
                        // after day cards switches the aggregate to "yyyy-MM-dd HH:mm".
                        DateTime finalExpiry = baseDate.Add(cardTimeSpan);
                        cumulativeLine = AppendEmbeddedCheckTime(newIsHourPrecision
                            ? finalExpiry.ToString("yyyy-MM-dd HH:mm") + ":" + mc
                            : finalExpiry.Date.ToString("yyyy-MM-dd") + ":" + mc);
                    }
                }

                // The new card goes last, with earlier card lines copied unchanged after the
                // rebuilt aggregate.
                var newList = new List<string> { cumulativeLine };
                for (int i = 1; i < existing.Count; i++) newList.Add(existing[i]);
                newList.Add(decoded);
                File.WriteAllLines(LicenseFilePath, newList, System.Text.Encoding.UTF8);
                return null;
            }
            catch (FormatException)
            {
                return "卡密格式无效，请检查输入。";
            }
            catch (IOException ex)
            {
                // Logger.Write has an empty body, so the IO details reach the user only through
                // the returned text.
                Logger.Write("[LicenseManager] TryActivate IO 异常: " + ex.Message);
                return "文件读写异常，请检查磁盘空间或权限。";
            }
        }

        /// <summary>获取当前授权到期显示</summary>
        public static string GetExpiryDisplay()
        {
            // Builds the path directly rather than through LicenseFilePath, so a status query does
            // not create the data folder.
            if (!File.Exists(System.IO.Path.Combine(AppPaths.DataRoot, LicenseFileName)))
                return "未激活";

            try
            {
                var lines = ReadLicenseLines();
                if (lines.Count == 0) return "未激活";

                // Shows the aggregate's date only. Unlike IsActivated, it does not re-verify
                // cards, the machine binding or the clock.
                return FormatExpiryDisplay(StripMachineCode(StripEmbeddedCheckTime(lines[0])));
            }
            catch { return "未激活"; }
        }

        /// <summary>将累计到期日格式化为"永久"/"剩余 N 小时"/"剩余 N 天"/"已过期"</summary>
        private static string FormatExpiryDisplay(string dateStr)
        {
            if (dateStr == "permanent") return "永久";
            if (HasHourPrecision(dateStr))
            {
                if (!DateTime.TryParseExact(dateStr, "yyyy-MM-dd HH:mm",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var expiry)) return "未激活";
                // The remaining time picks the unit: 30 minutes left shows "剩余 30 分钟", 90 minutes
                // shows "剩余 1 时", and 50 hours shows "剩余 2 天".
                TimeSpan remaining = expiry - DateTime.UtcNow;
                if (remaining.TotalMinutes < 0) return "已过期";
                if (remaining.TotalHours < 1) return $"剩余 {(int)remaining.TotalMinutes} 分钟";
                if (remaining.TotalDays < 1) return $"剩余 {(int)remaining.TotalHours} 时";
                return $"剩余 {(int)remaining.TotalDays} 天";
            }
            else
            {
                if (!DateTime.TryParse(dateStr, out var expiry)) return "未激活";
                // Days are counted by calendar date, so an aggregate ending today shows 0 days
                // rather than expired.
                int days = (int)(expiry.Date - DateTime.UtcNow.Date).TotalDays;
                return days < 0 ? "已过期" : $"剩余 {days} 天";
            }
        }

        /// <summary>构建待签名数据（edition:permanent 或 edition:expiryDate:creationDate + 可选机器码）</summary>
        private static string BuildSignedData(string edition, string expiryDate, string? creationDate, string? machineCode)
        {
            // Permanent cards sign no dates; timed cards sign both dates. A bound card also
            // appends its 4-hex machine code, so the signature covers the binding.
            string body = expiryDate == "permanent"
                ? edition + ":permanent"
                : edition + ":" + expiryDate + ":" + creationDate;
            return machineCode != null ? body + ":" + machineCode : body;
        }

        /// <summary>解析卡密条目，返回 (edition, expiryRaw, creationOrMachineCode, machineCodeH4, sigB64)
        /// 格式：edition:expiryDate:creationDate:[machineCodeH4:]signature
        ///      或 edition:permanent:[machineCodeH4:]signature（兼容旧卡密）</summary>
        private static (string edition, string? expiryRaw, string? creOrMC, string? machineCodeH4, string? sigB64)
            ParseCardEntry(string decoded)
        {
            // The field count decides the form: 3 parts for an unbound permanent card, 4 for a
            // bound permanent or unbound timed card, 5 for a bound timed card. Any other count, or
            // a machine field that is not 4 hex digits, yields a null expiry, which TryActivate
            // reports as an invalid format.
            var parts = decoded.Split(':');
            if (parts.Length < 3) return ("", null, null, null, null);

            // The signature is always the last field; the Base64 alphabet has no colon, so taking
            // the final part is unambiguous.
            string sigB64 = parts[^1];
            if (parts.Length == 3)
            {
                if (parts[1] == "permanent") return (parts[0], "permanent", null, null, sigB64);
                return ("", null, null, null, null);
            }
            if (parts.Length == 4)
            {
                if (parts[1] == "permanent")
                {
                    if (IsHex4(parts[2])) return (parts[0], "permanent", null, parts[2], sigB64);
                    return ("", null, null, null, null);
                }
                // Four fields with a non-permanent expiry are an unbound timed card. The creation
                // field is not checked here and is parsed later by TryActivate.
                return (parts[0], parts[1], parts[2], null, sigB64);
            }
            if (parts.Length == 5)
            {
                // edition:expiry:creationDate:machineCodeH4:sig
                if (IsHex4(parts[3]))
                    return (parts[0], parts[1], parts[2], parts[3], sigB64);
                return ("", null, null, null, null);
            }
            return ("", null, null, null, null);
        }

        // 机器码：从 C: 盘符序列号取后4位十六进制字符（激活流程 + 卡密卡密校验共用）
        public static string GetMachineCode()
        {
            // Example: serial 1A2B3C4D gives "3C4D", the same 4 digits TryActivate compares
            // against bound cards.
            string full = GetVolumeSerial();
            return full.Length >= 4 ? full.Substring(full.Length - 4) : full;
        }

        private static bool IsHex4(string s)
        {
            // Accepts exactly four characters from 0-9, a-f or A-F.
            if (s.Length != 4) return false;
            foreach (char c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return false;
            }
            return true;
        }

        /// <summary>解析 data:signatureB64 格式，返回 (data, sig)。</summary>
        private static (string? data, string? sig) ParseCardLine(string? line)
        {
            if (string.IsNullOrEmpty(line)) return (null, null);
            // 签名位于最后一个 ':' 之后
            int lastColon = line.LastIndexOf(':');
            // No colon, or a colon at position 0, leaves no data in front of the signature, so the
            // line is rejected.
            if (lastColon <= 0) return (null, null);
            return (line.Substring(0, lastColon), line.Substring(lastColon + 1));
        }

        /// <summary>获取C盘卷序列号（8位大写 Hex）</summary>
        private static string GetVolumeSerial()
        {
            // Reads the C: drive volume serial through Win32. For example, serial 0x1A2B3C4D is
            // formatted as "1A2B3C4D", and failure falls back to a fixed string of eight zeros.
            if (GetVolumeInformation("C:\\", null, 0,
                    out uint serial, out _, out _, null, 0))
            {
                return serial.ToString("X8");
            }
            return "00000000";
        }

        /// <summary>从聚合行读取末尾机器码（8位Hex盘符序列号，长度不为8则返回null）</summary>
        private static string? ReadMachineCode(string? cumulativeLine)
        {
            if (string.IsNullOrEmpty(cumulativeLine)) return null;
            int lastColon = cumulativeLine!.LastIndexOf(':');
            // Only a trailing field of exactly 8 characters counts. "2025-03-31 07:29:1A2B3C4D"
            // yields "1A2B3C4D", while a line ending in ":29" yields null, so hour-level times are
            // not mistaken for serials.
            if (lastColon > 0 && (cumulativeLine.Length - lastColon - 1) == 8)
            {
                // 从右侧剥离8位hex机器码（盘符序列号），避免时间中的冒号干扰
                return cumulativeLine.Substring(lastColon + 1);
            }
            return null;
        }

        /// <summary>从累积行剥离末尾机器码，只保留日期部分（机器码为 8 位 hex，按位置剥离）</summary>
        private static string StripMachineCode(string? cumulativeLine)
        {
            string? mc = ReadMachineCode(cumulativeLine);
            if (mc == null) return cumulativeLine ?? "";
            // Removes the serial and its colon; "permanent:1A2B3C4D" becomes "permanent".
            return cumulativeLine!.Substring(0, cumulativeLine.Length - mc.Length - 1);
        }

        /// <summary>从聚合行尾部提取内嵌时间戳（yyyyMMddHHmm UTC，|分隔）</summary>
        private static DateTime? ExtractEmbeddedCheckTime(string? cumulativeLine)
        {
            if (string.IsNullOrEmpty(cumulativeLine)) return null;
            // Uses the last '|' to find the stamp written by AppendEmbeddedCheckTime. Anything
            // that is not exactly 12 characters in yyyyMMddHHmm gives null, and the rollback check
            // is then skipped.
            int pipeIndex = cumulativeLine!.LastIndexOf('|');
            if (pipeIndex < 0) return null;
            string tsStr = cumulativeLine.Substring(pipeIndex + 1);
            return tsStr.Length == 12 && DateTime.TryParseExact(tsStr, "yyyyMMddHHmm",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var tsUtc) ? tsUtc : null;
        }

        /// <summary>剥离聚合行尾部的内嵌时间戳部分</summary>
        private static string? StripEmbeddedCheckTime(string? cumulativeLine)
        {
            if (string.IsNullOrEmpty(cumulativeLine)) return cumulativeLine;
            int pipeIndex = cumulativeLine!.LastIndexOf('|');
            return pipeIndex >= 0 ? cumulativeLine.Substring(0, pipeIndex) : cumulativeLine;
        }

        /// <summary>将当前时间（yyyyMMddHHmm UTC）追加到累积行尾部</summary>
        private static string AppendEmbeddedCheckTime(string cumulativeLine)
            => cumulativeLine + "|" + DateTime.UtcNow.ToString("yyyyMMddHHmm");

        /// <summary>ECDSA P-256 验签</summary>
        private static bool VerifySignature(string data, string signatureB64)
        {
            try
            {
                // A malformed signature, key or Base64 input is reported as a failed verification
                // instead of an exception.
                byte[] sigBytes = Convert.FromBase64String(signatureB64);
                byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);

                // Each call creates and disposes its own key object; IsActivated verifies every
                // stored card this way.
                using var key = ECDsa.Create();
                ImportSubjectPublicKeyInfo(key,
                    Convert.FromBase64String(PubKeyB64));

                return key.VerifyData(dataBytes, sigBytes, HashAlgorithmName.SHA256);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>net48 无 ImportSubjectPublicKeyInfo：P-256 公钥的 SubjectPublicKeyInfo 以未压缩点 04||X||Y（各 32 字节）结尾</summary>
        private static void ImportSubjectPublicKeyInfo(ECDsa key, byte[] spki)
        {
            // The public key is read from the last 65 bytes. For a 91-byte input, p = 26, X is
            // bytes 27–58 and Y is bytes 59–90.
            int p = spki.Length - 65;
            if (p < 0 || spki[p] != 0x04) throw new CryptographicException("公钥格式无效");
            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = spki.Skip(p + 1).Take(32).ToArray(), Y = spki.Skip(p + 33).ToArray() },
            });
        }

        /// <summary>读取 license.dat，每行返回原始行（含 edition:data:sig 格式）</summary>
        private static List<string> ReadLicenseLines()
        {
            // A missing file and a read error both yield an empty list, which callers treat as no
            // licence.
            string path = LicenseFilePath;
            if (!File.Exists(path))
                return new List<string>();

            try
            {
                var lines = new List<string>();
                foreach (string raw in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                {
                    // Lines are trimmed, so the duplicate check in TryActivate compares text
                    // without surrounding whitespace.
                    string t = raw.Trim();
                    if (t.Length > 0) lines.Add(t);
                }
                return lines;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>检查激活状态，未激活则向上抛出异常</summary>
        public static void EnsureActivated()
        {
            // Checked before IsActivated so a clock set back after startup gets its own message.
            if (_startupInitialized)
            {
                if (DateTime.UtcNow < _startupTime)
                    throw new InvalidOperationException(
                        "检测到系统时间异常，请恢复正确时间后重试。");
            }

            if (!IsActivated())
                throw new InvalidOperationException(
                    "卡密已过期或未激活。");
        }

        /// <summary>
        /// Win32 volume query; only the serial output is used, with names and buffer sizes passed
        /// as null and 0.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool GetVolumeInformation(
            string? lpRootPathName,
            System.Text.StringBuilder? lpVolumeNameBuffer,
            int nVolumeNameSize,
            out uint lpVolumeSerialNumber,
            out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags,
            System.Text.StringBuilder? lpFileSystemNameBuffer,
            int nFileSystemNameSize);
    }
}
