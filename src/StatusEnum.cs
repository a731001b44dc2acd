using System.ComponentModel;

namespace Petal.Framework
{
    /// <summary>
    /// 状态
    /// </summary>
    public enum StatusEnum
    {
        /// <summary>
        /// 正常
        /// </summary>
        [Description("正常")]
        Normal = 0,
        /// <summary>
        /// 锁定
        /// </summary>
        [Description("停用")]
        Disable = 1
    }
}
