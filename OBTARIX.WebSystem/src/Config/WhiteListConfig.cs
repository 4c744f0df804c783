/*
 * Holds the settings bound from the WhiteListConfig section: an on/off flag and the full API
 * paths. List starts empty rather than null.
 */
using System.Collections.Generic;
using OBTARIX.WebCore;

namespace OBTARIX.WebSystem.Config
{
    /// <summary>
    /// 请求白名单验证
    /// </summary>
    [ConfigSectionName("WhiteListConfig", true)]
    public class WhiteListConfig
    {
        /// <summary>
        /// 启用请求白名单验证
        /// </summary>
        public bool Enabled
        {
            get;
            set;
        }
        /// <summary>
        /// 白名单列表(对应API全路径)
        /// </summary>
        public List<string> List { get; set; } = new List<string>();
    }
}
