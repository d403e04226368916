using System.ComponentModel;

namespace AutoXSetup.Models
{
    /// <summary>
    /// Visit and Login share the value 1, so they compare equal and cannot be told apart once
    /// stored as a number. The other values are not sequential, so each keeps its explicit number.
    /// </summary>
    public enum BDConvertType
    {
        Visit = 1,// 访问
        Active = 4,// 活跃
        Download = 6,// 下载

        VIPVisit = 61,// VIP访问
        Purchase = 2,// 购买
        Login = 1,// 登录
        ValidUser = 51,// 有效用户
        Install = 27,// 安装
        FeedBack = 3,// 反馈
        DeepUse = 26,// 深度使用
        PayBack = 10// 付费回传
    }

    /// <summary>
    /// Numbers are explicit and distinct, 0–12. Entries 9–12 carry no PublishPlatformType
    /// attribute, and CNET, UptoDown and Soft32 carry no PaymentSuffix, so attribute lookups find
    /// nothing for them.
    /// </summary>
    public enum PublishPlatform
    {
        [Description("微软应用商店")]
        [PaymentSuffix("WMS")]
        [PublishPlatformType(PublishPlatformTypes.Microsoft, PublishPlatformSubTypes.None)]
        MicrosoftStore = 0,

        [Description("CNET")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        CNET = 1,

        [Description("UptoDown")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        UptoDown = 2,

        [Description("Soft32")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        Soft32 = 3,

        [Description("官网")]
        [PaymentSuffix("WN")]
        [PublishPlatformType(PublishPlatformTypes.Official, PublishPlatformSubTypes.None)]
        Official = 4,

        [PaymentSuffix("WASC")]
        [Description("Softonic")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        Softonic = 5,

        [PaymentSuffix("WAVR")]
        [Description("Vector")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        Vector = 6,

        [PaymentSuffix("INNER")]
        [Description("Inner")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        Inner = 7,

        [PaymentSuffix("Steam")]
        [Description("Steam")]
        [PublishPlatformType(PublishPlatformTypes.None, PublishPlatformSubTypes.None)]
        Steam = 8,

        [PaymentSuffix("GoogleSEM")]
        [Description("GoogleSEM")]
        GoogleSEM = 9,

        [PaymentSuffix("Bing")]
        [Description("Bing")]
        Bing = 10,

        [PaymentSuffix("BingSem")]
        [Description("BingSem")]
        BingSEM = 11,

        [PaymentSuffix("YandexSEM")]
        [Description("YandexSEM")]
        YandexSEM = 12,
    }

    /// <summary>
    /// Values come from position, starting at 0, so inserting an entry renumbers every later one.
    /// </summary>
    public enum PublishPlatformTypes
    {
        /// <summary>
        /// 无类型
        /// </summary>
        None,
        /// <summary>
        /// 官网
        /// </summary>
        Official,
        /// <summary>
        /// 联想
        /// </summary>
        Lenovo,
        /// <summary>
        /// 360
        /// </summary>
        Qh360,
        /// <summary>
        /// 华为
        /// </summary>
        Huawei,
        /// <summary>
        /// 腾讯
        /// </summary>
        Tencent,
        /// <summary>
        /// 微软
        /// </summary>
        Microsoft,
        /// <summary>
        /// 百度
        /// </summary>
        Baidu,
        /// <summary>
        /// 必应
        /// </summary>
        Bing
    }

    /// <summary>
    /// Values come from position, starting at 0, so inserting an entry renumbers every later one.
    /// </summary>
    public enum PublishPlatformSubTypes
    {
        /// <summary>
        /// 标准类型
        /// </summary>
        None,
        /// <summary>
        /// SEM
        /// </summary>
        Sem,
        /// <summary>
        /// 中间商
        /// </summary>
        Intermodal
    }

    /// <summary>
    /// Values run 0–9 in the listed order and are each set explicitly.
    /// </summary>
    public enum StateEnum
    {
        /// <summary>
        /// 启动
        /// </summary>
        Launch = 0,
        /// <summary>
        /// 清理旧包
        /// </summary>
        CleanOldPackage = 1,
        /// <summary>
        /// 清理残留包
        /// </summary>
        CleanBadPackage = 2,
        /// <summary>
        /// 开始下载
        /// </summary>
        StartDownlod = 3,
        /// <summary>
        /// 下载中
        /// </summary>
        Downloding = 4,
        /// <summary>
        /// 开始安装
        /// </summary>
        StartInstall = 5,
        /// <summary>
        /// 安装中
        /// </summary>
        Installing = 6,
        /// <summary>
        /// 安装成功
        /// </summary>
        InstallSucess = 7,
        /// <summary>
        /// 校验文件
        /// </summary>
        CheckFile = 8,
        /// <summary>
        /// 成功
        /// </summary>
        Sucess = 9,
    }
}
