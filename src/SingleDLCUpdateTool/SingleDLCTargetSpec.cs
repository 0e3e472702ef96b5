/*
 * A plain serializable record of four strings. Its public field names serve as the JSON keys.
 */
using System;

namespace SingleDLCUpdateTool
{
    /// <summary>
    /// 工具目录下 singledlc_target.json 的内容
    /// </summary>
    [Serializable]
    public class SingleDLCTargetSpec
    {
        public string programId;
        public string programName;
        public string versionMode;
        public string dlcCode;
    }
}
