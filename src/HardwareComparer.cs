/*
 * Compares a detected GPU or CPU name against a minimum-requirement name and logs which rule
 * decided the result. The full checks lowercase and trim both names and try a substring match
 * first. They then parse each name into series or brand, generation and model number through
 * ParseGpuInfo or ParseCpuInfo and compare those, using Unity's SystemInfo for VRAM and processor
 * count as tie-breakers. The Simple variants skip parsing and use only keyword and SystemInfo
 * tests. Every public method returns true on every path, including while ApplicationQuitManager
 * reports quitting, so the branches differ only in the log line written.
 */
using UnityEngine;
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

public static class HardwareComparer
{
    /// <summary>
    /// GPU检测
    /// </summary>
    public static bool IsGpuSufficient(string currentGpu, string minGpu)
    {
        // Checked before logging or parsing, so during shutdown no regex work and no SystemInfo
        // query runs.
        if (ApplicationQuitManager.Instance.IsQuitting)
        {
            UnityEngine.Debug.Log("[HardwareComparer] 应用正在退出，跳过GPU检测");
            return true;
        }
        UnityEngine.Debug.Log($"[HardwareComparer] 开始GPU检测: current={currentGpu}, min={minGpu}");
        
        // Null or empty on either side passes at once, so an unknown minimum never reaches the
        // parser, which would throw on null.
        if (string.IsNullOrEmpty(currentGpu) || string.IsNullOrEmpty(minGpu))
        {
            UnityEngine.Debug.Log("[HardwareComparer] GPU检测: 输入为空，返回true");
            return true;
        }
        
        // 标准化
        currentGpu = currentGpu.Trim().ToLower();
        minGpu = minGpu.Trim().ToLower();
        
        // 包含最低型号
        if (currentGpu.Contains(minGpu))
        {
            // A plain substring test: 'nvidia geforce gtx 1060 6gb' contains 'gtx 1060' and passes
            // here without any parsing.
            UnityEngine.Debug.Log("[HardwareComparer] GPU检测: 包含最低型号，通过");
            return true;
        }
        else
        {
            // Same keyword list as ParseGpuInfo, so a name caught here would also parse as series
            // "integrated" with score 0.
            bool isIntegratedGraphics = currentGpu.Contains("intel") || 
                                    currentGpu.Contains("hd graphics") || 
                                    currentGpu.Contains("uhd graphics") || 
                                    currentGpu.Contains("iris") || 
                                    currentGpu.Contains("vega") || 
                                    currentGpu.Contains("radeon graphics");
            // A minimum counts as discrete when it names GTX, RTX or an RX card; the 'rx ' test
            // needs a following space, so 'rx580' written without one does not count.
            bool isMinDiscreteGraphics = minGpu.Contains("gtx") || 
                                    minGpu.Contains("rtx") || 
                                    minGpu.Contains("radeon rx") || 
                                    minGpu.Contains("rx ");
                                    
            // Both branches below return true, so the generation from
            // ExtractIntegratedGraphicsGeneration only changes the message logged. An integrated
            // card against a non-discrete minimum falls through to parsing instead.
            if (isIntegratedGraphics && isMinDiscreteGraphics)
            {
                // 如果是较新的集成显卡，给个基本通过机会
                int integratedGen = ExtractIntegratedGraphicsGeneration(currentGpu);
                if (integratedGen >= 7) // 假设7代以上集成显卡性能不错
                {
                    UnityEngine.Debug.Log($"[HardwareComparer] GPU检测: 集成显卡代数较高(Gen{integratedGen})，通过");
                    return true;
                }
                UnityEngine.Debug.Log("[HardwareComparer] GPU检测: 集成显卡，采用宽松策略通过");
                return true; // 集成显卡直接通过，性能差但大部分游戏能运行
            }
        }
        
        // 解析GPU信息
        var current = ParseGpuInfo(currentGpu);
        var min = ParseGpuInfo(minGpu);
        
        // IsValid is false only for the default struct ParseGpuInfo returns when a name has no
        // digits and no known series keyword, or when parsing threw.
        if (!current.IsValid || !min.IsValid)
        {
            UnityEngine.Debug.Log("[HardwareComparer] GPU检测: 解析失败，保守通过");
            return true;
        }
        
        // 系列等级
        int currentSeriesScore = GetGpuSeriesScore(current.Series);
        int minSeriesScore = GetGpuSeriesScore(min.Series);
        
        // Series outranks everything else: 'gt 1030' (score 1) against 'mx 150' (score 2) fails
        // here, while any RTX beats any GTX whatever their generations.
        if (currentSeriesScore > minSeriesScore)
        {
            UnityEngine.Debug.Log("[HardwareComparer] GPU检测: 系列等级更高，通过");
            return true;
        }
        
        // Equal non-zero scores let GTX and RX compare by numbers: current 'gtx 1660' parses to
        // gen 16, model 60 and min 'rx 580' to gen 5, model 80, so 16 > 5 passes. Two integrated
        // GPUs also enter because their series strings are equal.
        if (current.Series == min.Series || (currentSeriesScore == minSeriesScore && currentSeriesScore > 0))
        {
            if (current.Generation > min.Generation)
            {
                UnityEngine.Debug.Log("[HardwareComparer] GPU检测: 同系列，代数更高，通过");
                return true;
            }
            else if (current.Generation == min.Generation && current.ModelNumber > min.ModelNumber)
            {
                UnityEngine.Debug.Log("[HardwareComparer] GPU检测: 同系列同代，型号更高，通过");
                return true;
            }
        }
        
        // 跨系列但现代显卡
        if (current.Series == "rtx" && current.Generation >= 20 && min.Series == "gtx" && min.Generation <= 10)
        {
            UnityEngine.Debug.Log("[HardwareComparer] GPU检测: RTX vs GTX，性能更好，通过");
            return true;
        }
        
        // 代数领先
        if (current.Generation >= min.Generation + 2)
        {
            // Generations from different series are compared as raw numbers: an integrated 'iris
            // xe' (gen 11) against 'quadro k620' (series other, gen 6) fails the score test but
            // passes here, since 11 >= 6 + 2.
            UnityEngine.Debug.Log("[HardwareComparer] GPU检测: 代数领先2代以上，通过");
            return true;
        }
        
        // 显存足够
        try
        {
            // SystemInfo.graphicsMemorySize is reported in megabytes, so 4096 means 4 GB; any
            // exception from the query is swallowed and the method still ends in a pass.
            int vram = SystemInfo.graphicsMemorySize;
            if (vram >= 4096)
            {
                UnityEngine.Debug.Log($"[HardwareComparer] GPU检测: 显存足够大({vram}MB)，通过");
                return true;
            }
        }
        catch { }
        
        UnityEngine.Debug.Log("[HardwareComparer] GPU检测: 无法明确判断，保守通过");
        return true;
    }
    
    /// <summary>
    /// CPU检测
    /// </summary>
    public static bool IsCpuSufficient(string currentCpu, string minCpu)
    {
        // Same early exits as IsGpuSufficient: quitting, then null or empty input, each returning
        // true.
        if (ApplicationQuitManager.Instance.IsQuitting)
        {
            UnityEngine.Debug.Log("[HardwareComparer] 应用正在退出，跳过CPU检测");
            return true;
        }
        UnityEngine.Debug.Log($"[HardwareComparer] 开始CPU检测: current={currentCpu}, min={minCpu}");
        
        if (string.IsNullOrEmpty(currentCpu) || string.IsNullOrEmpty(minCpu))
        {
            UnityEngine.Debug.Log("[HardwareComparer] CPU检测: 输入为空，返回true");
            return true;
        }
        
        // 标准化
        currentCpu = currentCpu.Trim().ToLower();
        minCpu = minCpu.Trim().ToLower();
        
        // 包含最低型号
        if (currentCpu.Contains(minCpu))
        {
            // E.g. 'intel core i7-8750h' contains 'i7-8750h' and passes; a minimum written as
            // 'core i7 8750h' does not, and goes on to the processor count.
            UnityEngine.Debug.Log("[HardwareComparer] CPU检测: 包含最低型号，通过");
            return true;
        }
        
        // 核心数检查
        try
        {
            // processorCount is the logical processor count Unity reports; six or more passes
            // before any name parsing, so ParseCpuInfo runs only on machines with fewer.
            int cores = SystemInfo.processorCount;
            if (cores >= 6)
            {
                UnityEngine.Debug.Log($"[HardwareComparer] CPU检测: 核心数足够({cores}核)，通过");
                return true;
            }
        }
        catch { }
        
        // 解析CPU信息
        var current = ParseCpuInfo(currentCpu);
        var min = ParseCpuInfo(minCpu);
        
        if (!current.IsValid || !min.IsValid)
        {
            UnityEngine.Debug.Log("[HardwareComparer] CPU检测: 解析失败，保守通过");
            return true;
        }
        
        UnityEngine.Debug.Log($"[HardwareComparer] CPU解析: 当前={current.Brand}-{current.Generation}-{current.ModelNumber}, 最低={min.Brand}-{min.Generation}-{min.ModelNumber}");
        
        // 品牌等级
        var brandScores = new Dictionary<string, int> { { "i3", 1 }, { "i5", 2 }, { "i7", 3 }, { "i9", 4 }, { "r3", 1 }, { "r5", 2 }, { "r7", 3 }, { "r9", 4 } };
        // Brands outside the table score 0; Intel and AMD tiers share values, so i7 and r7 tie at
        // 3.
        int currentScore = brandScores.ContainsKey(current.Brand) ? brandScores[current.Brand] : 0;
        int minScore = brandScores.ContainsKey(min.Brand) ? brandScores[min.Brand] : 0;
        
        // A higher tier passes regardless of generation: an i5 (2) beats an i3 (1) even when the
        // i3 is newer.
        if (currentScore > minScore)
        {
            UnityEngine.Debug.Log("[HardwareComparer] CPU检测: 品牌等级更高，通过");
            return true;
        }
        
        // Brand strings must be equal, so an i7 against an r7 skips this block and is judged only
        // by the generation lead below.
        if (current.Brand == min.Brand)
        {
            if (current.Generation > min.Generation)
            {
                UnityEngine.Debug.Log("[HardwareComparer] CPU检测: 同品牌，代数更高，通过");
                return true;
            }
            else if (current.Generation == min.Generation && current.ModelNumber > min.ModelNumber)
            {
                UnityEngine.Debug.Log("[HardwareComparer] CPU检测: 同品牌同代，型号更高，通过");
                return true;
            }
        }
        
        // Works across brands on raw numbers: 'ryzen 5 3600' (gen 3) against 'i5-2500' (gen 2)
        // needs 3 >= 4 and fails.
        if (current.Generation >= min.Generation + 2)
        {
            UnityEngine.Debug.Log("[HardwareComparer] CPU检测: 代数领先2代以上，通过");
            return true;
        }
        
        // 最后检查核心数
        try
        {
            // A lower bar than the six-processor check above; both queries sit in try blocks whose
            // exceptions are ignored.
            if (SystemInfo.processorCount >= 4)
            {
                UnityEngine.Debug.Log("[HardwareComparer] CPU检测: 核心数>=4，通过");
                return true;
            }
        }
        catch { }
        
        UnityEngine.Debug.Log("[HardwareComparer] CPU检测: 无法明确判断，保守通过");
        return true;
    }
    
    /// <summary>
    /// 解析GPU信息
    /// </summary>
    private static GpuInfo ParseGpuInfo(string gpuName)
    {
        // Integrated keywords win before any digits are read; otherwise a series keyword is paired
        // with generation and model from the first digit run. The invalid default comes back only
        // when the series is 'other' and no digits match, or something throws.
        try
        {
            gpuName = gpuName.ToLower();
            
            // 检查是否是集成显卡
            bool isIntegratedGraphics = 
                gpuName.Contains("intel") || 
                gpuName.Contains("hd graphics") || 
                gpuName.Contains("uhd graphics") ||
                gpuName.Contains("iris") ||
                gpuName.Contains("vega") ||
                gpuName.Contains("radeon graphics");
                
            if (isIntegratedGraphics)
            {
                // 提取集成显卡的世代信息
                int integratedGen = ExtractIntegratedGraphicsGeneration(gpuName);
                UnityEngine.Debug.Log($"[GPU解析] 集成显卡，代数={integratedGen}");
                return new GpuInfo("integrated", integratedGen, 0);
            }
            
            // 识别系列 - 注意Radeon RX放在后面避免误判
            string series = "";
            // Order matters: 'gtx' is tested before the bare 'gt', which it contains, and 'mx'
            // before 'gt' too. The RX test is skipped when 'graphics' appears. A name matching
            // none becomes 'other', which is still valid if it has digits.
            if (gpuName.Contains("rtx")) series = "rtx";
            else if (gpuName.Contains("gtx")) series = "gtx";
            else if (gpuName.Contains("radeon rx") || (gpuName.Contains("rx ") && !gpuName.Contains("graphics"))) series = "rx";
            else if (gpuName.Contains("mx")) series = "mx";
            else if (gpuName.Contains("gt")) series = "gt";
            else series = "other";
            
            // 匹配3-4位数字：前1-2位为代数，后2位为型号
            var match = Regex.Match(gpuName, @"(\d{1,2})(\d{2})");
            if (match.Success && match.Groups.Count >= 3)
            {
                // Greedy grouping splits the first run of three or more digits: 'gtx 1060' gives
                // gen 10, model 60; 'gtx 960' backtracks to gen 9, model 60; 'rx 6700' gives gen
                // 67, model 0. Only the first such run in the name is used.
                int gen = int.Parse(match.Groups[1].Value);
                int model = int.Parse(match.Groups[2].Value);
                UnityEngine.Debug.Log($"[GPU解析] 匹配成功: 系列={series}, 代={gen}, 型号={model}");
                return new GpuInfo(series, gen, model);
            }
            
            // 备用正则：匹配更宽松的模式
            match = Regex.Match(gpuName, @"\D(\d{3,4})\D");
            if (match.Success)
            {
                int number = int.Parse(match.Groups[1].Value);
                int gen = number / 100;
                int model = number % 100;
                UnityEngine.Debug.Log($"[GPU解析] 匹配成功: 系列={series}, 代={gen}, 型号={model}");
                return new GpuInfo(series, gen, model);
            }
            
            // 如果无法解析具体型号，至少返回系列信息
            if (!string.IsNullOrEmpty(series) && series != "other")
            {
                UnityEngine.Debug.Log($"[GPU解析] 只有系列: {series}");
                // A known series without digits, e.g. 'geforce rtx', is still valid with
                // generation and model 0, so it compares as generation 0 after the score test.
                return new GpuInfo(series, 0, 0);
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning($"[GPU解析] 解析失败: {ex.Message}");
        }
        
        UnityEngine.Debug.Log("[GPU解析] 返回无效结构");
        // The default struct has a null Series, so IsValid is false and both callers log a
        // conservative pass.
        return new GpuInfo(); // 返回无效结构
    }
    
    /// <summary>
    /// 提取集成显卡的世代信息
    /// </summary>
    private static int ExtractIntegratedGraphicsGeneration(string gpuName)
    {
        // Returns 11 for any name containing 'xe', '11th', '12th' or '13th'. Otherwise it takes
        // the hundreds of an HD, UHD or Iris number, and returns 0 when neither is found or
        // parsing throws.
        try
        {
            // Intel集成显卡命名规则
            if (gpuName.Contains("xe") || gpuName.Contains("11th") || gpuName.Contains("12th") || gpuName.Contains("13th"))
            {
                return 11; // Xe显卡基本对应11代以上
            }
            
            // 匹配Intel HD/UHD Graphics的数字
            var match = Regex.Match(gpuName, @"(hd|uhd|iris)\s*(\d{3,4})");
            // The digits must follow the word with only whitespace between: 'uhd 630' and 'hd630'
            // yield 6, but 'uhd graphics 630' does not match and gives 0.
            if (match.Success)
            {
                int number = int.Parse(match.Groups[2].Value);
                return number / 100; // 630 -> 6代, 725 -> 7代等
            }
        }
        catch { }
        
        return 0;
    }
    
    /// <summary>
    /// 获取GPU系列等级
    /// </summary>
    private static int GetGpuSeriesScore(string series)
    {
        // GTX and RX share 4, so the caller's equal-score test lets them compare by generation.
        // Unknown strings score 0 like integrated, and 'other' ranks above MX and GT.
        switch (series)
        {
            case "rtx": return 5;       // 最新系列
            case "gtx": return 4;       // 上一代主流
            case "rx": return 4;        // AMD主流系列
            case "other": return 3;     // 其他独显
            case "mx": return 2;        // 入门独显
            case "gt": return 1;        // 老独显
            case "integrated": return 0; // 集成显卡
            default: return 0;          // 未知
        }
    }
    
    /// <summary>
    /// 解析CPU信息
    /// </summary>
    private static CpuInfo ParseCpuInfo(string cpuName)
    {
        // Tries Intel patterns with and without an ordinal prefix, then Ryzen, and the first
        // success wins. A two-digit generation above 20 is re-read by ParseOldCpuFormat as a
        // single-digit generation. The ordinal's number is matched but unused; the generation
        // always comes from the digits after the brand.
        try
        {
            cpuName = cpuName.ToLower();
            
            // 方法1: 匹配带代数前缀的Intel CPU (如 11th gen i7-1165G7)
            var match = Regex.Match(cpuName, 
                @"(\d+)(?:th|nd|rd|st).*?(i[3579])[-\s]?(\d{2})(\d{2,3})", 
                RegexOptions.IgnoreCase);
            
            if (match.Success && match.Groups.Count >= 5)
            {
                string brand = match.Groups[2].Value.ToLower();
                // E.g. '11th gen intel core i7-1165g7' gives brand i7, gen 11, model 65: the
                // up-to-three-digit model group stops at the 'g'.
                int gen = int.Parse(match.Groups[3].Value);
                int model = int.Parse(match.Groups[4].Value);
                // E.g. '8th gen core i7-8750h' first reads gen 87, model 50, which this test sends
                // to the old format for gen 8, model 750.
                if (gen > 20)
                {
                    return ParseOldCpuFormat(cpuName);
                }
                
                UnityEngine.Debug.Log($"[CPU解析] 方法1匹配成功: {brand}-{gen}-{model}");
                return new CpuInfo(brand, gen, model);
            }
            
            // 方法2: 匹配简化格式 (如 i7-1165G7, i5-1035G1)
            match = Regex.Match(cpuName, 
                @"(i[3579])[-\s]?(\d{2})(\d{2,3})", 
                RegexOptions.IgnoreCase);
            
            if (match.Success && match.Groups.Count >= 4)
            {
                string brand = match.Groups[1].Value.ToLower();
                // 'i5-1035g1' gives gen 10, model 35, and 'i5-10400' gives gen 10, model 400,
                // since the model group takes up to three digits.
                int gen = int.Parse(match.Groups[2].Value);
                int model = int.Parse(match.Groups[3].Value);
                
                // 代数超过20，说明是旧款4位数字格式，需要特殊处理
                if (gen > 20)
                {
                    return ParseOldCpuFormat(cpuName);
                }
                
                UnityEngine.Debug.Log($"[CPU解析] 方法2匹配成功: {brand}-{gen}-{model}");
                return new CpuInfo(brand, gen, model);
            }
            
            // 方法3: 匹配单位数代数格式 (如 i7-8750)
            match = Regex.Match(cpuName, 
                @"(i[3579])[-\s]?(\d)(\d{3})", 
                RegexOptions.IgnoreCase);
            
            if (match.Success && match.Groups.Count >= 4)
            {
                string brand = match.Groups[1].Value.ToLower();
                int gen = int.Parse(match.Groups[2].Value); // 单位数代表世代
                int model = int.Parse(match.Groups[3].Value);
                UnityEngine.Debug.Log($"[CPU解析] 方法3匹配成功: {brand}-{gen}-{model}");
                return new CpuInfo(brand, gen, model);
            }
            
            // 方法4: 匹配AMD Ryzen CPU
            match = Regex.Match(cpuName,
                @"(r[3579]|ryzen\s*[3579])[-\s]?(\d)(\d{3})",
                RegexOptions.IgnoreCase);
                
            if (match.Success)
            {
                // The alternation tries 'r' plus a digit first, then 'ryzen' with optional spaces:
                // 'ryzen 5 3600' captures 'ryzen 5', which is normalised to 'r5' so it keys into
                // the brandScores table, with gen 3 and model 600.
                string brand = match.Groups[1].Value.ToLower();
                // 统一品牌格式
                if (brand.StartsWith("ryzen")) brand = "r" + brand.Replace("ryzen", "").Replace(" ", "");
                
                int gen = int.Parse(match.Groups[2].Value);
                int model = int.Parse(match.Groups[3].Value);
                UnityEngine.Debug.Log($"[CPU解析] 方法4匹配成功(AMD): {brand}-{gen}-{model}");
                return new CpuInfo(brand, gen, model);
            }
            
            UnityEngine.Debug.LogWarning($"[CPU解析] 所有方法都匹配失败: {cpuName}");
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning($"[CPU解析] 解析异常: {ex.Message}");
        }
        
        UnityEngine.Debug.Log("[CPU解析] 返回无效结构");
        // Also reached after any exception caught above, so callers always get a struct whose
        // IsValid they can test.
        return new CpuInfo(); // 返回无效结构
    }
    
    /// <summary>
    /// 解析旧款CPU格式 (4位数字)
    /// </summary>
    private static CpuInfo ParseOldCpuFormat(string cpuName)
    {
        // Takes the first digit after an Intel brand as generation and the next three as model:
        // 'i7-2600' gives gen 2, model 600, and 'i5-9400f' gives gen 9, model 400.
        try
        {
            UnityEngine.Debug.Log($"[CPU解析] 尝试解析旧款格式: {cpuName}");
            
            // 匹配类似 i7-8750H, i5-9400F 的格式
            var match = Regex.Match(cpuName, 
                @"(i[3579])[-\s]?(\d)(\d{3})", 
                RegexOptions.IgnoreCase);
            
            if (match.Success && match.Groups.Count >= 4)
            {
                string brand = match.Groups[1].Value.ToLower();
                int gen = int.Parse(match.Groups[2].Value);
                int model = int.Parse(match.Groups[3].Value);
                
                UnityEngine.Debug.Log($"[CPU解析] 旧款格式解析成功: {brand}-{gen}-{model}");
                return new CpuInfo(brand, gen, model);
            }
            
            // 尝试匹配 4位数字格式 (如 8750, 9400)
            match = Regex.Match(cpuName, 
                @"(i[3579])[-\s]?(\d{4})", 
                RegexOptions.IgnoreCase);
                
            if (match.Success)
            {
                string brand = match.Groups[1].Value.ToLower();
                int number = int.Parse(match.Groups[2].Value);
                int gen = number / 1000; // 第一位数字是世代
                int model = number % 1000; // 后三位是型号
                
                UnityEngine.Debug.Log($"[CPU解析] 替代方法解析成功: {brand}-{gen}-{model}");
                return new CpuInfo(brand, gen, model);
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning($"[CPU解析] 旧款格式解析异常: {ex.Message}");
        }
        
        // Invalid default, which makes IsCpuSufficient pass conservatively.
        return new CpuInfo(); // 返回无效结构
    }
    
    // ========== 备用简化版本 ==========
    
    /// <summary>
    /// 超简化版GPU检测
    /// </summary>
    public static bool SimpleCheckGpu(string currentGpu, string minGpu)
    {
        // Uses keywords only, with no parsing or series scores; it lowercases but does not trim,
        // so whitespace around either name takes part in the substring test.
        if (ApplicationQuitManager.Instance.IsQuitting)
        {
            UnityEngine.Debug.Log("[简单GPU检测] 应用正在退出，跳过检测");
            return true;
        }
        UnityEngine.Debug.Log($"[简单GPU检测] 开始: current={currentGpu}, min={minGpu}");
        
        if (string.IsNullOrEmpty(currentGpu) || string.IsNullOrEmpty(minGpu))
            return true;
        
        currentGpu = currentGpu.ToLower();
        minGpu = minGpu.ToLower();
        
        // 完全包含
        if (currentGpu.Contains(minGpu))
        {
            UnityEngine.Debug.Log("[简单GPU检测] 包含最低型号，通过");
            return true;
        }
        
        // 高端显卡直接通过
        if (currentGpu.Contains("rtx") || 
            currentGpu.Contains("3080") || currentGpu.Contains("3090") ||
            currentGpu.Contains("4080") || currentGpu.Contains("4090") ||
            currentGpu.Contains("6900") || currentGpu.Contains("7900"))
        {
            // Any name containing 'rtx' or one of the listed numbers passes whatever the minimum;
            // the numbers are plain substrings, so they match anywhere in the name.
            UnityEngine.Debug.Log("[简单GPU检测] 高端显卡，通过");
            return true;
        }
        
        // 显存足够
        try
        {
            // Megabytes, as in IsGpuSufficient; exceptions are swallowed and the method falls
            // through to its default pass.
            if (SystemInfo.graphicsMemorySize >= 4096)
            {
                UnityEngine.Debug.Log("[简单GPU检测] 显存>=4GB，通过");
                return true;
            }
        }
        catch { }
        
        // 默认通过
        UnityEngine.Debug.Log("[简单GPU检测] 默认通过");
        return true;
    }
    
    /// <summary>
    /// 超简化版CPU检测
    /// </summary>
    public static bool SimpleCheckCpu(string currentCpu, string minCpu)
    {
        // Unlike IsCpuSufficient, processorCount is read outside any try block, and the bar is
        // four logical processors rather than six.
        if (ApplicationQuitManager.Instance.IsQuitting)
        {
            UnityEngine.Debug.Log("[简单CPU检测] 应用正在退出，跳过检测");
            return true;
        }
        UnityEngine.Debug.Log($"[简单CPU检测] 开始: current={currentCpu}, min={minCpu}");
        
        if (string.IsNullOrEmpty(currentCpu) || string.IsNullOrEmpty(minCpu))
            return true;
        
        currentCpu = currentCpu.ToLower();
        minCpu = minCpu.ToLower();
        
        // 完全包含
        if (currentCpu.Contains(minCpu))
        {
            UnityEngine.Debug.Log("[简单CPU检测] 包含最低型号，通过");
            return true;
        }
        
        // 核心数足够
        if (SystemInfo.processorCount >= 4)
        {
            UnityEngine.Debug.Log("[简单CPU检测] 核心数>=4，通过");
            return true;
        }
        
        // 高端CPU
        if (currentCpu.Contains("i7") || currentCpu.Contains("i9") || 
            currentCpu.Contains("r7") || currentCpu.Contains("r9") ||
            currentCpu.Contains("ryzen 7") || currentCpu.Contains("ryzen 9"))
        {
            // Substring tests, so 'i7' or 'r7' anywhere in the lowercased name counts.
            UnityEngine.Debug.Log("[简单CPU检测] 高端CPU，通过");
            return true;
        }
        
        // 8代及以上处理器
        if (Regex.IsMatch(currentCpu, @"(\d+)(?:th|nd|rd|st)"))
        {
            var match = Regex.Match(currentCpu, @"(\d+)(?:th|nd|rd|st)");
            if (match.Success)
            {
                // Only the first ordinal is used: '11th gen intel core i5' gives 11 and passes,
                // while '7th gen' gives 7 and falls to the default.
                int gen = int.Parse(match.Groups[1].Value);
                if (gen >= 8)
                {
                    UnityEngine.Debug.Log($"[简单CPU检测] {gen}代CPU，通过");
                    return true;
                }
            }
        }
        
        // 默认通过
        UnityEngine.Debug.Log("[简单CPU检测] 默认通过");
        return true;
    }
    
    // ========== 结构体定义 ==========
    
    private struct GpuInfo
    {
        /// <summary>
        /// Holds one of the series strings ParseGpuInfo assigns, such as 'rtx', 'integrated' or
        /// 'other'; the default struct leaves it null with IsValid false.
        /// </summary>
        public string Series;
        public int Generation;
        public int ModelNumber;
        public bool IsValid;
        
        public GpuInfo(string series, int generation, int modelNumber)
        {
            Series = series;
            Generation = generation;
            ModelNumber = modelNumber;
            // Only the series is required, so GPU info with generation and model 0 still counts as
            // valid.
            IsValid = !string.IsNullOrEmpty(series);
        }
    }
    
    /// <summary>
    /// Holds an Intel i3-i9 or normalised Ryzen r3-r9 brand with the numbers split after it; the
    /// default struct is invalid.
    /// </summary>
    private struct CpuInfo
    {
        public string Brand;
        public int Generation;
        public int ModelNumber;
        public bool IsValid;
        
        public CpuInfo(string brand, int generation, int modelNumber)
        {
            Brand = brand;
            Generation = generation;
            ModelNumber = modelNumber;
            // Stricter than GpuInfo: a zero generation or model makes it invalid, e.g. 'i7-1000'
            // read as gen 10, model 0.
            IsValid = !string.IsNullOrEmpty(brand) && generation > 0 && modelNumber > 0;
        }
    }
}
