/*
 * Tests user management through GlobalInfo and UserList, each against a fresh folder. Load writes
 * a settings XML with two users and one data file. Each test loads it and asserts the expected
 * results of loading, password checks, listing, creating, changing, deleting, task listing and
 * saving.
 */
using System;
using System.Collections;
using System.IO;

using LanvoTec.FileWs;
using LanvoTec.FileWsServer;
using LanvoTec.Text;
using Xunit;

// GlobalInfo saves itself from its finalizer, so the folders made here are left in place.
public class UserLibraryTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own GUID folder; "N" gives
    /// 32 hex digits without hyphens.
    /// </summary>
    string m_strDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "work", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Uses forward slashes; later assertions compare user folders with text built from this, e.g.
    /// Base + "/alice".
    /// </summary>
    string Base { get { return m_strDir + "/base"; } }

    // alice: under basedir, one task and a 5-byte file; carol: outside basedir
    GlobalInfo Load()
    {
        // The 5-byte "hello" file is what the space-used assertions expect to see.
        Directory.CreateDirectory(Base + "/alice/data");
        File.WriteAllText(Base + "/alice/data/f.txt", "hello");
        string strFile = m_strDir + "/users.xml";
        // Passwords are stored as Base64 SHA-1, so VerifyUser with "apw" can match. Carol's
        // hostdir lies outside basedir, which changes how she is listed.
        File.WriteAllText(strFile, "<root basedir='" + Base + "'>"
            + "<user name='alice' password='" + Cryptography.GetSHA1("apw") + "' hostdir='" + Base + "/alice' rights='manager' quota='1000'>"
            + "<task clientfilepath='c:\\a.txt' targetlogicpath='/a.txt' contentrange='0-9' filesize='20' lastmodifytime='t1' lastactivetime='t2'/>"
            + "</user>"
            + "<user name='carol' password='" + Cryptography.GetSHA1("cpw") + "' hostdir='" + m_strDir + "/elsewhere/carol' quota='5'/>"
            + "</root>");
        return new GlobalInfo(strFile);
    }

    /// <summary>
    /// Rights "upload" and quota 300 differ from alice's loaded values, so ChangeUser's effect is
    /// visible.
    /// </summary>
    static UserInfoItem Info(string strName, string strPassword, string strRootDir)
    {
        UserInfoItem info = new UserInfoItem();
        info.UserName = strName;
        info.Password = strPassword;
        info.RootDir = strRootDir;
        info.Rights = "upload";
        info.SpaceQuota = 300;
        return info;
    }

    [Fact]
    public void LoadBuildsUsersWithFoldersAndSpaceUsed()
    {
        GlobalInfo info = Load();

        Assert.Equal("", info.m_strErrorInfo);
        Assert.Equal(2, info.m_userList.Count);
        User alice = info.m_userList.GetUser("alice");
        Assert.Equal(5, alice.m_lCurrentFileSize);
        Assert.Equal(1000, alice.m_lQuota);
        // The temp and data folders are expected to exist after loading, even for carol outside
        // basedir.
        Assert.True(Directory.Exists(Base + "/alice/temp"));
        Assert.True(Directory.Exists(m_strDir + "/elsewhere/carol/data"));
    }

    [Fact]
    public void LoadOfNonXmlFileSetsErrorInfo()
    {
        Directory.CreateDirectory(m_strDir);
        File.WriteAllText(m_strDir + "/bad.xml", "not xml");

        // A file that is not XML is expected to give error text and leave m_userList null.
        GlobalInfo info = new GlobalInfo(m_strDir + "/bad.xml");

        Assert.NotEqual("", info.m_strErrorInfo);
        Assert.Null(info.m_userList);
    }

    [Fact]
    public void VerifyUserChecksHashedPassword()
    {
        GlobalInfo info = Load();
        string strError;

        Assert.Equal("alice", info.m_userList.VerifyUser("alice", "apw", out strError).m_strUserName);
        // A wrong password is expected to give null and an error message.
        Assert.Null(info.m_userList.VerifyUser("alice", "cpw", out strError));
        Assert.NotEqual("", strError);
    }

    [Fact]
    public void ListUserInfoGivesRootDirRelativeToBaseDir()
    {
        GlobalInfo info = Load();

        // "*" is expected to match both users.
        Assert.Equal(2, info.m_userList.listUserInfo("*").Count);
        ArrayList list = info.m_userList.listUserInfo("alice");
        UserInfoItem alice = (UserInfoItem)Assert.Single(list);
        // RootDir is expected relative to basedir with a leading "/"; carol, outside basedir, gets
        // "?", and her missing rights become "".
        Assert.Equal("/alice", alice.RootDir);
        Assert.Equal("manager", alice.Rights);
        Assert.Equal(5, alice.SpaceUsed);
        UserInfoItem carol = (UserInfoItem)info.m_userList.listUserInfo("carol")[0];
        Assert.Equal("?", carol.RootDir);
        Assert.Equal("", carol.Rights);
    }

    [Fact]
    public void CreateUserMakesFoldersAndRefusesDuplicateOrNoBaseDir()
    {
        GlobalInfo info = Load();
        string strError;

        // The relative RootDir "dave" is expected to give Base + "/dave/data"; Assert.Same checks
        // that VerifyUser returns the very object created.
        User dave = info.m_userList.CreateUser(Info("dave", "dpw", "dave"), out strError);
        Assert.NotNull(dave);
        Assert.True(Directory.Exists(Base + "/dave/data"));
        Assert.Same(dave, info.m_userList.VerifyUser("dave", "dpw", out strError));

        // A duplicate name is expected to be refused, with a message naming it. An empty UserList
        // has no basedir and is expected to refuse any user.
        Assert.Null(info.m_userList.CreateUser(Info("alice", "x", "a2"), out strError));
        Assert.Contains("alice", strError);
        Assert.Null(new UserList().CreateUser(Info("erin", "x", "erin"), out strError));
        Assert.NotEqual("", strError);
    }

    [Fact]
    public void ChangeUserSetsFieldsAndMovesFolder()
    {
        GlobalInfo info = Load();
        string strError;

        // Changing RootDir to "/alice2" is expected to move the folder with its file, drop the old
        // one, keep 5 bytes used, and apply the new password, rights and quota.
        Assert.Equal(0, info.m_userList.ChangeUser(Info("alice", "new", "/alice2"), true, out strError));
        Assert.Equal("", strError);
        User alice = info.m_userList.VerifyUser("alice", "new", out strError);
        Assert.Equal("upload", alice.m_strRights);
        Assert.Equal(300, alice.m_lQuota);
        Assert.True(File.Exists(Base + "/alice2/data/f.txt"));
        Assert.False(Directory.Exists(Base + "/alice"));
        Assert.Equal(5, alice.m_lCurrentFileSize);

        // a folder that is there already can't take the move: the user stays where it was
        Directory.CreateDirectory(Base + "/taken/data");
        Assert.Equal(-1, info.m_userList.ChangeUser(Info("alice", "new", "/taken"), false, out strError));
        Assert.NotEqual("", strError);
        Assert.Equal(Base + "/alice2", alice.m_strUserDir);

        // the RootDir that listUserInfo gives names the same folder: nothing moves
        UserInfoItem listed = (UserInfoItem)info.m_userList.listUserInfo("alice")[0];
        Assert.Equal(0, info.m_userList.ChangeUser(listed, false, out strError));
        Assert.Equal("", strError);
        Assert.Equal(Base + "/alice2", alice.m_strUserDir);

        // An unknown name is expected to give -1 and a message naming it.
        Assert.Equal(-1, info.m_userList.ChangeUser(Info("nobody", "x", ""), true, out strError));
        Assert.Contains("nobody", strError);
    }

    [Fact]
    public void DeleteUserKeepsFolderThatAnotherUserShares()
    {
        GlobalInfo info = Load();
        string strError;
        // Both users get RootDir "shared" and so the same folder.
        info.m_userList.CreateUser(Info("eve", "x", "shared"), out strError);
        info.m_userList.CreateUser(Info("frank", "x", "shared"), out strError);

        // Deleting one sharer is expected to keep the folder; deleting the last removes it; a
        // second delete of the same name gives false.
        Assert.True(info.m_userList.DeleteUser("eve"));
        Assert.Null(info.m_userList.GetUser("eve"));
        Assert.True(Directory.Exists(Base + "/shared/data"));

        Assert.True(info.m_userList.DeleteUser("frank"));
        Assert.False(Directory.Exists(Base + "/shared"));
        Assert.False(info.m_userList.DeleteUser("frank"));
    }

    [Fact]
    public void ListTaskInfoGivesTasksFromFile()
    {
        GlobalInfo info = Load();

        // Each task attribute from the file is expected on the matching TaskInfoItem property.
        TaskInfoItem task = (TaskInfoItem)Assert.Single(info.m_userList.GetUser("alice").listTaskInfo());

        Assert.Equal("c:\\a.txt", task.sourceFilePath);
        Assert.Equal("/a.txt", task.targetFilePath);
        Assert.Equal("0-9", task.contentRange);
        Assert.Equal(20, task.Length);
        Assert.Equal("t1", task.lastModifyTime);
        Assert.Equal("t2", task.lastActiveTime);
    }

    [Fact]
    public void SaveWritesUsersThatLoadAgain()
    {
        GlobalInfo info = Load();
        string strError;
        // A name containing & and quotes checks that Save escapes it and reload restores it.
        info.m_userList.CreateUser(Info("dave & \"co\"", "dpw", "dave"), out strError);
        // Even with m_strUserDir blanked, the reloaded carol is expected to keep her data folder
        // under the original hostdir, joined with a backslash.
        info.m_userList.GetUser("carol").m_strUserDir = "";
        info.Save(m_strDir + "/saved.xml");

        GlobalInfo again = new GlobalInfo(m_strDir + "/saved.xml");

        Assert.Equal("", again.m_strErrorInfo);
        Assert.Equal(3, again.m_userList.Count);
        User alice = again.m_userList.VerifyUser("alice", "apw", out strError);
        Assert.Equal(1000, alice.m_lQuota);
        Assert.Equal("manager", alice.m_strRights);
        Assert.Equal(Base + "/alice", alice.m_strUserDir);
        Assert.Equal("/a.txt", ((TaskInfoItem)Assert.Single(alice.listTaskInfo())).targetFilePath);
        Assert.NotNull(again.m_userList.VerifyUser("dave & \"co\"", "dpw", out strError));
        Assert.Equal(300, again.m_userList.GetUser("dave & \"co\"").m_lQuota);
        Assert.Equal(m_strDir + "/elsewhere/carol\\data", again.m_userList.GetUser("carol").m_strDataDir);
    }
}
