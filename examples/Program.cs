/*
 * Runs one of two console commands picked from the arguments. "users" loads a settings file into
 * GlobalInfo, creates the named user if absent, logs in, prints every user and that user's tasks,
 * then saves the file back. "filter" loads a filter definition and splits a file of ISO 2709
 * records. It rebuilds each record as its leader followed by name-plus-content fields, passes it
 * to DoRecord, and prints the Title the batch object holds afterwards.
 */
using System;
using System.IO;
using System.Text;

using LanvoTec.FileWs;
using LanvoTec.FileWsServer;
using dp2Batch;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 4 && args[0] == "users")
            return Users(args[1], args[2], args[3]);
        if (args.Length == 3 && args[0] == "filter")
            return Filter(args[1], args[2]);
        // Any other command name or argument count falls through to here, including a right name
        // with the wrong count.
        Console.WriteLine("usage: Example.exe users CONFIG NAME PASSWORD | filter FILTER RECORDS");
        return 1;
    }

    static int Users(string strConfig, string strName, string strPassword)
    {
        GlobalInfo info = new GlobalInfo(strConfig);
        // A non-empty m_strErrorInfo means the load failed, and m_userList may then be null (the
        // bad-XML test expects that), so stop before using it.
        if (info.m_strErrorInfo != "")
        {
            Console.WriteLine(info.m_strErrorInfo);
            return 1;
        }

        string strError;
        if (info.m_userList.GetUser(strName) == null)
        {
            UserInfoItem item = new UserInfoItem();
            item.UserName = strName;
            item.Password = strPassword;
            // RootDir is the bare name; the tests expect such a name to become a folder of that
            // name under the configured basedir.
            item.RootDir = strName;
            item.Rights = "";
            // A failed creation is only reported; the login below still runs and reports its own
            // error.
            if (info.m_userList.CreateUser(item, out strError) == null)
                Console.WriteLine(strError);
        }

        User user = info.m_userList.VerifyUser(strName, strPassword, out strError);
        Console.WriteLine(user == null ? strError : "logged in: " + strName);

        foreach (UserInfoItem item in info.m_userList.listUserInfo("*"))
            Console.WriteLine("user " + item.UserName + " rootdir=" + item.RootDir + " rights=" + item.Rights
                + " quota=" + item.SpaceQuota + " used=" + item.SpaceUsed);
        if (user != null)
        {
            foreach (TaskInfoItem task in user.listTaskInfo())
                Console.WriteLine("task " + task.sourceFilePath + " -> " + task.targetFilePath
                    + " range=" + task.contentRange + " length=" + task.Length);
        }

        // Writes back to the same path, so a user created above is kept.
        info.Save(strConfig);
        return 0;
    }

    // 宿主程序的部分：逐条读出 ISO2709 记录，交给过滤器文档
    static int Filter(string strFilter, string strRecords)
    {
        MyFilterDocument doc = new MyFilterDocument();
        doc.Batch = new MyBatch();
        doc.Load(strFilter);
        // Assembly must be set before DoRecord, because DoItem creates every script object from it
        // by class name.
        doc.Assembly = typeof(__filter).Assembly;

        byte[] data = File.ReadAllBytes(strRecords);
        int nStart = 0;
        // A record needs at least its 24-byte leader; fewer remaining bytes end the loop.
        while (nStart + 24 <= data.Length)
        {
            // Byte 29 ends a record; without one the record runs to the end of the data.
            int nEnd = Array.IndexOf(data, (byte)29, nStart);
            if (nEnd == -1)
                nEnd = data.Length;
            // Leader characters 12–16 hold the base address of field data, counted from the record
            // start; e.g. nStart 100 and "00061" give nBase 161.
            int nBase = nStart + Int32.Parse(Encoding.ASCII.GetString(data, nStart + 12, 5));
            StringBuilder record = new StringBuilder(Encoding.ASCII.GetString(data, nStart, 24));
            // 目次区：每项 12 字节 (字段名 3、长度 4、起始位置 5)，以 char 30 结束
            for (int i = nStart + 24; data[i] != 30; i += 12)
            {
                int nLength = Int32.Parse(Encoding.ASCII.GetString(data, i + 3, 4));
                int nOffset = Int32.Parse(Encoding.ASCII.GetString(data, i + 7, 5));
                record.Append(Encoding.ASCII.GetString(data, i, 3));
                // In ISO 2709 a field's directory length counts its closing byte 30, so that
                // terminator is copied too and separates the fields for DoItem.
                record.Append(Encoding.UTF8.GetString(data, nBase + nOffset, nLength));
            }
            doc.DoRecord(record.ToString());
            Console.WriteLine("title: " + doc.Batch.Title);
            // Steps past byte 29 to the next record.
            nStart = nEnd + 1;
        }
        return 0;
    }
}
