/*
 * Small path helpers: create a directory when missing, test case-insensitively whether one path
 * equals or lies below another, and join a base directory with a relative part.
 */
using System;
using System.IO;

namespace LanvoTec.IO
{
    public class PathUtil
    {
        // 目录不存在时创建它
        public static void CreateDirIfNeed(string strDir)
        {
            if (Directory.Exists(strDir) == false)
                Directory.CreateDirectory(strDir);
        }

        // strChild 是否就是 strParent，或者位于 strParent 之下
        public static bool IsChildOrEqual(string strChild,
            string strParent)
        {
            // Trailing separators are trimmed so that "C:\a\" matches "C:\a".
            string strBase = strParent.TrimEnd('\\', '/');
            if (strChild.Length < strBase.Length
                || String.Compare(strChild, 0, strBase, 0, strBase.Length, true) != 0)
                return false;
            // The next character must be a separator, so "C:\ab" is not treated as lying under
            // "C:\a".
            return strChild.Length == strBase.Length
                || strChild[strBase.Length] == '\\'
                || strChild[strBase.Length] == '/';
        }

        // 把相对目录 strSub 接在基准目录 strDir 后面
        public static string MergePath(string strDir,
            string strSub)
        {
            if (strDir.EndsWith("\\") || strDir.EndsWith("/")
                || strSub.StartsWith("\\") || strSub.StartsWith("/"))
                return strDir + strSub;
            // With no separator at the join, a backslash is added: "C:\base" and "dave" give
            // "C:\base\dave".
            return strDir + "\\" + strSub;
        }
    }
}
