/*
 * Keeps the server's user accounts in memory, loads them from an XML configuration file and writes
 * them back, and turns them into plain items for clients. GlobalInfo.Load parses the file under
 * its writer lock and passes the root element to UserList.CreateBy. That builds one User for each
 * "user" child, and each User also reads its task-list content through TaskList.CreateBy and
 * creates its directories. UserList guards lookups, creation and deletion with its own
 * ReaderWriterLock, while ChangeUser also takes the per-user lock inherited from TaskList. Save
 * writes the list back through UserList.GetXml and User.GetXml, and the finaliser tries one last
 * save.
 */
using System;
using System.IO;
using System.Collections;
using System.Security;
using System.Threading;
using System.Xml;

using LanvoTec.Xml;
using LanvoTec.IO;
using LanvoTec.Text;
using LanvoTec.FileWs;

namespace LanvoTec.FileWsServer
{
    /// <summary>
    /// Data sent to a client before it logs in: an optional question picture and whether login must
    /// go over SSL.
    /// </summary>
    public class PreLoginInfo
    {
        public byte[] QuestionPicData = null;   // 验证码图片。在发送前转换成 MIME 格式
        public bool SslLogin = false;   // 是否要求使用 SSL (HTTPS) 方式访问
    }

    /// <summary>
    /// Flat user record exchanged with clients: Copy fills it from a User, and ChangeUser and
    /// CreateUser read it back.
    /// </summary>
    public class UserInfoItem
    {
        public string UserName;   // 用户名

        public long SpaceQuota;
        public long SpaceUsed;
        public long RequestMaxLength;

        public string Password;
        public string RootDir;	// 相对目录，相对于基准目录的目录名

        public string Rights;

        public void Copy(User user,
            bool bManager)
        {
            UserName = user.m_strUserName;

            this.SpaceQuota = user.m_lQuota;
            this.SpaceUsed = user.m_lCurrentFileSize;
            // Fixed at 512000 for every user; nothing in User feeds this value.
            this.RequestMaxLength = 512000;

            // Password and RootDir are cleared in both branches, so Copy never hands out the
            // stored hash; bManager only decides whether Rights is filled. listUserInfo sets
            // RootDir afterwards.
            if (bManager == false)
            {
                Rights = "";
                Password = "";
                RootDir = "";
            }
            else
            {
                Rights = user.m_strRights;
                Password = "";
                RootDir = "";
            }
        }

    }

    // 操作结果
    public class Result
    {
        public long Value = 0;  // 操作结果。有时为 -1 表示出错， 0 和正数都是非错误值
        public ErrorCodeValue ErrorCode = ErrorCodeValue.NoError;
        public string ErrorString = "错误信息未初始化...";

        public enum ErrorCodeValue
        {
            NoError = 0,	// 没有错误
            NotLogin = 1,   // 没有登录 
            UserNameEmpty = 2,  // 用户名为空
            UserNameOrPasswordMismatch = 3, // 用户名密码不匹配
            UserObjectNotFound = 4, // 没有找到这个用户对象
            ListTargetDirectoryError = 5,   // 列出目标目录中内容的时候出错
            CmdListItemNull = 6,    // 命令列表中某一条目为空
            InvalidPath = 7,    // 路径超出许可范围
            RightsLimited = 8,  // 用户权限不够
            NotSupported = 9, // API不支持
            Error = 10, // 一般性的错误
            VersionNotMatch = 11,   // 客户端/服务器版本不兼容
            MustSslLogin = 12,   // 必须使用 SSL(HTTPS) 通道登录
            QuestionResultMismatch = 13,    // 验证码回答结果错误
        }
    }

    public class FileInfoItem
    {
        public int Type = 0;//0 文件，1目录
        public string Name;
        public string lastModifyTime;
        public long Length;

    }

    public class TaskInfoItem
    {
        public string sourceFilePath;
        public string targetFilePath;
        public string contentRange;

        public long Length; // 文件长度
        public string lastModifyTime;
        public string lastActiveTime;

        /// <summary>
        /// Maps one task's fields straight across, with the client path as source and the logical
        /// target path as target.
        /// </summary>
        public void Copy(Task task)
        {
            this.sourceFilePath = task.m_strClientFilePath;
            this.targetFilePath = task.m_strTargetLogicPath;
            this.contentRange = task.m_strContentRange;
            this.Length = task.m_lFileSize;
            this.lastModifyTime = task.m_strLastModifyTime;
            this.lastActiveTime = task.m_strLastActiveTime;
        }

    }

    // 在任务单基础上扩充了一些关于用户的内容
    public class User : TaskList
    {
        public string m_strUserName;
        public string m_strPassword;
        public string m_strUserDir;	// 用户的根目录
        public string m_strRights;		// 权限

        /// <summary>
        /// The task-list cleanup runs first, then the whole user directory tree is deleted
        /// recursively, including data and temp when they sit inside it. An empty user directory
        /// leaves only the base cleanup.
        /// </summary>
        public override void DeleteResources()
        {
            base.DeleteResources();	// 去掉任务单相关资源

            if (this.m_strUserDir != "")
            {
                DirectoryInfo di = new DirectoryInfo(this.m_strUserDir);
                if (di.Exists == true)
                    di.Delete(true);
            }
        }

        public static User CreateBy(XmlNode nodeUser)
        {
            User user = new User();
            TaskList.CreateBy(nodeUser, user);

            user.m_strUserName = DomUtil.GetAttr(nodeUser, "name");
            user.m_strPassword = DomUtil.GetAttr(nodeUser, "password");
            user.m_strUserDir = DomUtil.GetAttr(nodeUser, "hostdir");
            user.m_strRights = DomUtil.GetAttr(nodeUser, "rights");

            if (user.m_strUserDir != "")
            {
                user.m_strDataDir = user.m_strUserDir + "\\data";
                user.m_strTempDir = user.m_strUserDir + "\\temp";
            }
            else
            {
                user.m_strDataDir = DomUtil.GetAttr(nodeUser, "datadir");
                user.m_strTempDir = DomUtil.GetAttr(nodeUser, "tempdir");
            }

            if (user.m_strUserDir != "")
                PathUtil.CreateDirIfNeed(user.m_strUserDir);
            PathUtil.CreateDirIfNeed(user.m_strDataDir);
            PathUtil.CreateDirIfNeed(user.m_strTempDir);

            // Measured after the directories are ensured, so the size reflects what is already on
            // disk under them.
            user.m_lCurrentFileSize = user.TotalFileSize();

            return user;
        }

        /// <summary>
        /// Each attribute value goes through SecurityElement.Escape so quotes and angle brackets
        /// cannot break the element. The password is written as stored, which is the SHA1 result
        /// set by SetPassword, and the base class appends its own attributes.
        /// </summary>
        public string GetAttribXml()
        {
            string strResult = "";
            strResult += " name=\"" + SecurityElement.Escape(this.m_strUserName) + "\"\r\n";
            strResult += " password=\"" + SecurityElement.Escape(this.m_strPassword) + "\"\r\n";

            strResult += " hostdir=\"" + SecurityElement.Escape(this.m_strUserDir) + "\"\r\n";
            strResult += " rights=\"" + SecurityElement.Escape(this.m_strRights) + "\"\r\n";

            strResult += base.GetAttribXml();

            return strResult;
        }

        /// <summary>
        /// Wraps the attributes and the base class's child XML in a user element; UserList.GetXml
        /// joins these into the saved file.
        /// </summary>
        public string GetXml()
        {
            string strResult = "";
            strResult = "<user\r\n";
            strResult += GetAttribXml();
            strResult += " >\r\n";

            strResult += base.GetChildXml();

            strResult += "</user>\r\n";

            return strResult;
        }

        // 列出用户中任务单信息
        public ArrayList listTaskInfo()
        {
            // One TaskInfoItem per task, in list order; this method takes no lock itself.
            ArrayList nameList = new ArrayList();

            for (int i = 0; i < base.Count; i++)
            {
                TaskInfoItem itemInfo = new TaskInfoItem();
                itemInfo.Copy((Task)this[i]);

                nameList.Add(itemInfo);
            }

            return nameList;
        }

        /// <summary>
        /// Stores only the SHA1 result of the plain text, the same form VerifyUser compares
        /// against.
        /// </summary>
        public void SetPassword(string strPassword)
        {
            string strHashResult = Cryptography.GetSHA1(strPassword);
            this.m_strPassword = strHashResult;
        }

    }

    /// <summary>
    /// List of User objects; m_lock guards every method here that reads or changes membership,
    /// except FindSameUserDir.
    /// </summary>
    public class UserList : ArrayList
    {
        public ReaderWriterLock m_lock = new ReaderWriterLock();

        /// <summary>
        /// CreateUser refuses to work while this is empty, and listUserInfo cuts this prefix off
        /// user directories.
        /// </summary>
        public string m_strBaseDir = "";	// 基准目录

        // 校验密码和用户名
        public User VerifyUser(string strUserName,
            string strPassword,
            out string strErrorInfo)
        {
            strErrorInfo = "";
            // The input is hashed before the lock is taken. A match needs both an exactly equal
            // name and an equal hash, so the password attribute in the file must already hold the
            // SHA1 result.
            string strHashResult = Cryptography.GetSHA1(strPassword);
            m_lock.AcquireReaderLock(GlobalInfo.m_nLockTimeout);
            try
            {
                for (int i = 0; i < this.Count; i++)
                {
                    User user = (User)this[i];
                    if (user.m_strUserName == strUserName
                        && user.m_strPassword == strHashResult)
                        return user;
                }
            }
            finally
            {
                m_lock.ReleaseReaderLock();
            }

            // Reached only when no user matched; the error text is set after the lock is released.
            strErrorInfo = "用户名或者密码无效 ...";
            return null;
        }

        // 找到一个用户
        public User GetUser(string strUserName)
        {
            // The first user with an exactly equal name wins; returning inside try still releases
            // the lock through finally.
            m_lock.AcquireReaderLock(GlobalInfo.m_nLockTimeout);
            try
            {
                for (int i = 0; i < this.Count; i++)
                {
                    User user = (User)this[i];
                    if (user.m_strUserName == strUserName)
                        return user;
                }
            }
            finally
            {
                m_lock.ReleaseReaderLock();
            }

            return null;
        }

        /// <summary>
        /// Only direct "user" children of the root element are read. An exception from
        /// User.CreateBy propagates out after the lock is released.
        /// </summary>
        public static UserList CreateBy(XmlNode nodeRoot)
        {
            UserList list = new UserList();

            list.m_strBaseDir = DomUtil.GetAttr(nodeRoot, "basedir");

            XmlNodeList nodeUserList = nodeRoot.SelectNodes("user");

            list.m_lock.AcquireWriterLock(GlobalInfo.m_nLockTimeout);
            try
            {
                for (int i = 0; i < nodeUserList.Count; i++)
                {
                    User user = User.CreateBy(nodeUserList[i]);

                    list.Add(user);
                }
            }
            finally
            {
                list.m_lock.ReleaseWriterLock();
            }

            return list;
        }


        public string GetXml()
        {
            string strResult = "";

            strResult = "<root";

            // The base directory becomes an attribute of the root element, and Load reads it back
            // through CreateBy.
            strResult += " basedir=\"" + SecurityElement.Escape(this.m_strBaseDir) + "\"\r\n";

            strResult += ">\r\n";

            m_lock.AcquireReaderLock(GlobalInfo.m_nLockTimeout);
            try
            {
                for (int i = 0; i < Count; i++)
                {
                    strResult += ((User)this[i]).GetXml();
                }
            }
            finally
            {
                m_lock.ReleaseReaderLock();
            }
            strResult += "</root>";

            return strResult;
        }

        // 列出用户列表
        public ArrayList listUserInfo(string strUserName)
        {
            ArrayList nameList = new ArrayList();

            m_lock.AcquireReaderLock(GlobalInfo.m_nLockTimeout);
            try
            {
                for (int i = 0; i < this.Count; i++)
                {
                    UserInfoItem userInfo = new UserInfoItem();
                    User user = (User)this[i];

                    if (strUserName != "*")
                    {
                        if (user.m_strUserName != strUserName)
                            continue;
                    }

                    userInfo.Copy(user, true);
                    if (this.m_strBaseDir == "" || user.m_strUserDir == "")
                    {
                        userInfo.RootDir = "?";
                    }
                    else
                    {
                        bool bRet = false;
                        bRet = PathUtil.IsChildOrEqual(user.m_strUserDir,
                            this.m_strBaseDir);
                        if (bRet == true)
                            userInfo.RootDir = user.m_strUserDir.Substring(this.m_strBaseDir.Length);
                        else
                            userInfo.RootDir = "?";
                    }
                    nameList.Add(userInfo);
                }
            }
            finally
            {
                m_lock.ReleaseReaderLock();
            }

            return nameList;
        }

        /// <summary>
        /// Removes the first user with this name and returns true, or returns false when none
        /// matches. The directory is deleted only when no other user has the same directory,
        /// compared without regard to case.
        /// </summary>
        public bool DeleteUser(string strUserName)
        {
            m_lock.AcquireWriterLock(GlobalInfo.m_nLockTimeout);
            try
            {
                for (int i = 0; i < this.Count; i++)
                {
                    User user = (User)this[i];
                    if (user.m_strUserName == strUserName)
                    {
                        bool bHasSame = false;
                        if (user.m_strUserDir != "")
                        {
                            ArrayList lRet = FindSameUserDir(user.m_strUserDir,
                                    user);
                            if (lRet.Count > 0)
                                bHasSame = true;
                        }

                        // When the user directory is empty, DeleteResources is not called at all,
                        // so its task-list cleanup is skipped as well.
                        if (bHasSame == false && user.m_strUserDir != "")
                            user.DeleteResources();

                        this.RemoveAt(i);
                        return true;
                    }
                }
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            return false;
        }

        /// <summary>
        /// Returns 0 on success, or -1 with strErrorInfo when the user is missing or the directory
        /// move throws an IOException. GetUser takes and releases the list lock, and the changes
        /// below then happen under the user's own writer lock.
        /// </summary>
        public int ChangeUser(UserInfoItem userInfo,
            bool bChangePassword,
            out string strErrorInfo)
        {
            strErrorInfo = "";
            User user = GetUser(userInfo.UserName);
            if (user == null)
            {
                strErrorInfo = "用户 '" + userInfo.UserName + "' 不存在...";
                return -1;
            }

            user.m_lock.AcquireWriterLock(GlobalInfo.m_nLockTimeout);
            try
            {
                // The password is replaced only on request, so a blank Password field from Copy
                // does not wipe it.
                if (bChangePassword == true)
                    user.SetPassword(userInfo.Password);

                user.m_strRights = userInfo.Rights;
                user.m_lQuota = userInfo.SpaceQuota;

                // "?" and "" are the values listUserInfo and Copy produce, so passing them back
                // leaves the directory unchanged.
                if (userInfo.RootDir != "?" && userInfo.RootDir != "")
                {
                    string strNewHost = PathUtil.MergePath(this.m_strBaseDir, userInfo.RootDir);
                    // The comparison is case-sensitive, so a path that differs only in case still
                    // counts as a change.
                    if (String.Compare(strNewHost, user.m_strUserDir) != 0)
                    {
                        bool bHasSame = false;
                        bool bHasSame1 = false;
                        if (user.m_strUserDir != "")
                        {
                            ArrayList lRet = FindSameUserDir(user.m_strUserDir,
                                    user);
                            if (lRet.Count >= 1)
                            {
                                bHasSame = true;
                            }
                        }

                        if (strNewHost != "" && this.m_strBaseDir != "")
                        {
                            ArrayList lRet1 = FindSameUserDir(strNewHost,
                                user);
                            if (lRet1.Count >= 1)
                            {
                                bHasSame1 = true;
                            }
                        }

                        // The directory is moved only when no other user shares the old one and
                        // none already uses the new one; otherwise the user is just pointed at the
                        // new path and the old directory stays.
                        if (bHasSame1 == false && bHasSame == false && user.m_strUserDir != "")
                        {
                            try
                            {
                                Directory.Move(user.m_strUserDir,
                                    strNewHost);
                            }
                            catch (IOException ex)
                            {
                                strErrorInfo = ex.Message;
                                return -1;
                            }
                        }
                    }

                    // Set even when the move was skipped, and the three directories are created
                    // when missing.
                    user.m_strUserDir = strNewHost;
                    user.m_strDataDir = user.m_strUserDir + "\\data";
                    user.m_strTempDir = user.m_strUserDir + "\\temp";

                    PathUtil.CreateDirIfNeed(user.m_strUserDir);
                    PathUtil.CreateDirIfNeed(user.m_strDataDir);
                    PathUtil.CreateDirIfNeed(user.m_strTempDir);
                }

                // Recomputed on every call, so the used space follows any change of directory.
                user.m_lCurrentFileSize = user.TotalFileSize();
            }
            finally
            {
                user.m_lock.ReleaseWriterLock();
            }
            return 0;
        }

        /// <summary>
        /// Returns the new User, or null with strErrorInfo when the name already exists or no base
        /// directory is set. The whole check-and-add runs under the writer lock so two callers
        /// cannot add the same name.
        /// </summary>
        public User CreateUser(UserInfoItem userInfo,
            out string strErrorInfo)
        {
            strErrorInfo = "";
            User retUser = null;

            m_lock.AcquireWriterLock(GlobalInfo.m_nLockTimeout);
            try
            {
                // 不允许已存在
                for (int i = 0; i < this.Count; i++)
                {
                    User user = (User)this[i];
                    if (user.m_strUserName == userInfo.UserName)
                    {
                        strErrorInfo = "用户 '" + userInfo.UserName + "' 已经存在...";
                        return null;
                    }
                }

                retUser = new User();
                retUser.m_strUserName = userInfo.UserName;
                retUser.SetPassword(userInfo.Password);
                // This check comes before anything is added or created, so a failure here leaves
                // the list and disk untouched.
                if (m_strBaseDir == "")
                {
                    strErrorInfo = "没有配置基准目录...";
                    return null;
                }
                retUser.m_strUserDir = PathUtil.MergePath(m_strBaseDir, userInfo.RootDir);
                retUser.m_strRights = userInfo.Rights;


                retUser.m_strDataDir = retUser.m_strUserDir + "\\data";
                retUser.m_strTempDir = retUser.m_strUserDir + "\\temp";

                PathUtil.CreateDirIfNeed(retUser.m_strUserDir);
                PathUtil.CreateDirIfNeed(retUser.m_strDataDir);
                PathUtil.CreateDirIfNeed(retUser.m_strTempDir);

                retUser.m_lCurrentFileSize = retUser.TotalFileSize();

                retUser.m_lQuota = userInfo.SpaceQuota;

                this.Add(retUser);
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            return retUser;
        }

        // 在队列中寻找和指定目录名相同的用户目录名
        // 返回的是具有相同用户目录名的对象队列
        public ArrayList FindSameUserDir(string strUserDir,
            User excludeObj)
        {
            ArrayList results = new ArrayList();
            for (int i = 0; i < this.Count; i++)
            {
                User user = (User)this[i];
                if (String.Compare(user.m_strUserDir, strUserDir, true) == 0)
                {
                    if (user != excludeObj)
                        results.Add(user);
                }
            }

            return results;
        }
    }

    /// <summary>
    /// Owns the configuration file name, the loaded user list and the last load error.
    /// </summary>
    public class GlobalInfo
    {
        /// <summary>
        /// Timeout in milliseconds for every lock taken in this file; ReaderWriterLock throws an
        /// ApplicationException when it expires.
        /// </summary>
        public static int m_nLockTimeout = 5000;  // 5000=5秒

        public string m_strFileName;	// 文件名

        public ReaderWriterLock m_lock = new ReaderWriterLock();

        public UserList m_userList = null;

        public string m_strErrorInfo = "";

        /// <summary>
        /// A load failure is kept in m_strErrorInfo instead of being thrown, and on an XML error
        /// m_userList stays null.
        /// </summary>
        public GlobalInfo(string strFileName)
        {
            this.m_strFileName = strFileName;

            this.Load(strFileName, out this.m_strErrorInfo);
        }

        /// <summary>
        /// Saves only when a file name is known and a list was loaded; any exception is swallowed
        /// so the finaliser never throws.
        /// </summary>
        ~GlobalInfo()
        {
            if (this.m_strFileName != "" && this.m_userList != null)
            {
                try
                {
                    this.Save(this.m_strFileName);
                }
                catch (Exception)
                {
                }
            }
        }

        // 装载配置信息
        public int Load(string strFileName,
            out string strErrorInfo)
        {
            strErrorInfo = "";
            XmlDocument dom = new XmlDocument();
            m_lock.AcquireWriterLock(GlobalInfo.m_nLockTimeout);
            try
            {
                try
                {
                    dom.Load(strFileName);
                }
                catch (XmlException ex)
                {
                    strErrorInfo = "装载文件 " + strFileName + "时出错:" + ex.Message;
                    return -1;
                }

                this.m_userList = UserList.CreateBy(dom.DocumentElement);
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            return 0;
        }

        // 保存配置信息
        public int Save(string strFileName)
        {
            m_lock.AcquireWriterLock(GlobalInfo.m_nLockTimeout);
            try
            {
                string strContent = "<?xml version='1.0' encoding='utf-8' ?>\r\n" + this.m_userList.GetXml();

                using (StreamWriter sw = new StreamWriter(strFileName, false, System.Text.Encoding.UTF8))
                {
                    sw.Write(strContent);
                }
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            return 0;
        }
    }
}
