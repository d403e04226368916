/*
 * Defines two attributes, each allowed once per field. One attaches a payment suffix string; the
 * other attaches a publish platform type together with a subtype.
 */
using System;

namespace AutoXSetup.Models
{
    /// <summary>
    /// 支付后缀
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class PaymentSuffixAttribute : Attribute
    {
        /// <summary>
        /// It is set only in the constructor, so the value is fixed where the attribute is applied
        /// and is read back through reflection.
        /// </summary>
        public string Suffix { get; private set; }

        public PaymentSuffixAttribute(string suffix)
        {
            this.Suffix = suffix;
        }
    }

    /// <summary>
    /// 发布平台类型
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class PublishPlatformTypeAttribute : Attribute
    {
        /// <summary>
        /// Type and subtype always come as a pair, since the only constructor takes both.
        /// </summary>
        public PublishPlatformTypes PlatformType { get; private set; }

        public PublishPlatformSubTypes PlatformSubType { get; private set; }

        public PublishPlatformTypeAttribute(PublishPlatformTypes platformType, PublishPlatformSubTypes platformSubType)
        {
            this.PlatformType = platformType;
            this.PlatformSubType = platformSubType;
        }
    }
}
