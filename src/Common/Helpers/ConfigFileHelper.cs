/*
 * Resolves the config folder under the application base directory, where the tests expect the
 * clientdb.dll store.
 */
using System;
using System.IO;

namespace peldavik.windows.dzfp.Common.Helpers
{
    public static class ConfigFileHelper
    {
        /// <summary>
        /// 配置文件夹：程序目录下的 config
        /// </summary>
        public static string ConfigFolder()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
        }
    }
}
