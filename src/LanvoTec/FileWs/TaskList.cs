/*
 * Keeps a user's upload tasks as an ArrayList of Task entries, together with that user's data and
 * temp directories, quota and space used. CreateBy fills the quota and tasks from a <user>
 * element, and GetAttribXml and GetChildXml write those values back as escaped attribute text and
 * <task/> elements, so quota and tasks survive a save and reload. TotalFileSize measures the data
 * directory. DeleteResources empties the list and removes the temp directory.
 */
using System;
using System.Collections;
using System.IO;
using System.Security;
using System.Threading;
using System.Xml;

using LanvoTec.Xml;

namespace LanvoTec.FileWs
{
    // 一个上载任务
    public class Task
    {
        public string m_strClientFilePath = "";  // 客户端文件路径
        public string m_strTargetLogicPath = ""; // 服务器端目标逻辑路径
        /// <summary>
        /// Kept as the text read from the file, e.g. "0-9" in the tests.
        /// </summary>
        public string m_strContentRange = "";    // 已经上载的范围
        public long m_lFileSize = 0;              // 文件长度
        public string m_strLastModifyTime = "";
        public string m_strLastActiveTime = "";
    }

    // 任务单
    public class TaskList : ArrayList
    {
        public ReaderWriterLock m_lock = new ReaderWriterLock();

        public string m_strDataDir = "";	// 数据目录
        public string m_strTempDir = "";	// 临时目录
        /// <summary>
        /// Stays 0 when the quota attribute is missing or not a number.
        /// </summary>
        public long m_lQuota = 0;	// 空间配额
        public long m_lCurrentFileSize = 0;	// 已经使用的空间

        // 数据目录中全部文件的尺寸
        public long TotalFileSize()
        {
            long lTotal = 0;
            // A missing data directory counts as 0 instead of throwing.
            if (Directory.Exists(this.m_strDataDir) == false)
                return 0;
            // Includes files in subfolders; the tests' single 5-byte file gives 5.
            foreach (FileInfo fi in new DirectoryInfo(this.m_strDataDir).GetFiles("*", SearchOption.AllDirectories))
                lTotal += fi.Length;
            return lTotal;
        }

        // 去掉任务和临时目录
        public virtual void DeleteResources()
        {
            this.Clear();
            // The temp directory is deleted with all its contents only when set and present; the
            // data directory is not touched.
            if (this.m_strTempDir != "" && Directory.Exists(this.m_strTempDir) == true)
                Directory.Delete(this.m_strTempDir, true);
        }

        // 从 <user> 元素中读出配额和 <task> 下级元素
        public static void CreateBy(XmlNode nodeUser,
            TaskList list)
        {
            // On a failed parse TryParse writes 0, replacing any earlier quota.
            Int64.TryParse(DomUtil.GetAttr(nodeUser, "quota"), out list.m_lQuota);

            // Only direct <task> children are read, in document order.
            foreach (XmlNode nodeTask in nodeUser.SelectNodes("task"))
            {
                Task task = new Task();
                task.m_strClientFilePath = DomUtil.GetAttr(nodeTask, "clientfilepath");
                task.m_strTargetLogicPath = DomUtil.GetAttr(nodeTask, "targetlogicpath");
                task.m_strContentRange = DomUtil.GetAttr(nodeTask, "contentrange");
                Int64.TryParse(DomUtil.GetAttr(nodeTask, "filesize"), out task.m_lFileSize);
                task.m_strLastModifyTime = DomUtil.GetAttr(nodeTask, "lastmodifytime");
                task.m_strLastActiveTime = DomUtil.GetAttr(nodeTask, "lastactivetime");
                // Appends without clearing, so calling CreateBy twice on one list duplicates its
                // tasks.
                list.Add(task);
            }
        }

        /// <summary>
        /// Each attribute has a leading space and ends with CRLF, ready to sit inside a start tag;
        /// SecurityElement.Escape turns quotes, &amp; and &lt; into entities.
        /// </summary>
        public string GetAttribXml()
        {
            string strResult = "";
            strResult += " quota=\"" + this.m_lQuota + "\"\r\n";
            strResult += " datadir=\"" + SecurityElement.Escape(this.m_strDataDir) + "\"\r\n";
            strResult += " tempdir=\"" + SecurityElement.Escape(this.m_strTempDir) + "\"\r\n";
            return strResult;
        }

        /// <summary>
        /// Writes one self-closing &lt;task&gt; per entry in list order; an empty list gives "".
        /// </summary>
        public string GetChildXml()
        {
            string strResult = "";
            foreach (Task task in this)
            {
                strResult += "<task clientfilepath=\"" + SecurityElement.Escape(task.m_strClientFilePath) + "\"";
                strResult += " targetlogicpath=\"" + SecurityElement.Escape(task.m_strTargetLogicPath) + "\"";
                strResult += " contentrange=\"" + SecurityElement.Escape(task.m_strContentRange) + "\"";
                strResult += " filesize=\"" + task.m_lFileSize + "\"";
                strResult += " lastmodifytime=\"" + SecurityElement.Escape(task.m_strLastModifyTime) + "\"";
                strResult += " lastactivetime=\"" + SecurityElement.Escape(task.m_strLastActiveTime) + "\" />\r\n";
            }
            return strResult;
        }
    }
}
