namespace RalnoTix.Windows.Services.Diagnostics;

using System.Collections.Generic;

/// <summary>
/// 单条健康自查项投射模型 (让专业名词说人话，开箱即用，渲染零二次计算)
/// </summary>
/// <param name="CategoryKey">唯一标识键</param>
/// <param name="CategoryTitle">二级分类标题</param>
/// <param name="Level">探针体检呈现等级</param>
/// <param name="Headline">人类口语化标题</param>
/// <param name="PlainExplanation">给非专业用户看的人话解释</param>
public sealed record DiagCheckItem(
    string CategoryKey,
    string CategoryTitle,
    DiagHealthLevel Level,
    string Headline,
    string PlainExplanation);

/// <summary>
/// 清洗融合后的最终渲染诊断态模型 (展示级 DTO)
/// 保存全局结论卡 Hero 层、分区标签 Badge 以及卡片明细行数组。
/// </summary>
/// <param name="OverallLevel">探针体检综合呈现等级</param>
/// <param name="HeroTitle">全局结论卡根标题</param>
/// <param name="HeroSummary">建议修复简析文案</param>
/// <param name="PunchFailureSummary">硬打洞引擎降级理由</param>
/// <param name="LocalEnvBadge">本侧环境拓扑健康 Badge 字符串</param>
/// <param name="RemoteEnvBadge">对端环境拓扑健康 Badge 字符串</param>
/// <param name="ActiveProxyBadge">代理劫持情况 Badge 字符串</param>
/// <param name="ShowProxyConfigCard">明细展开开关</param>
/// <param name="Items">健康自查明细子行列表</param>
public sealed record EvaluatedLinkDiagnosis(
    DiagHealthLevel OverallLevel,
    string HeroTitle,
    string HeroSummary,
    string PunchFailureSummary,
    string LocalEnvBadge,
    string RemoteEnvBadge,
    string ActiveProxyBadge,
    bool ShowProxyConfigCard,
    IReadOnlyList<DiagCheckItem> Items);
