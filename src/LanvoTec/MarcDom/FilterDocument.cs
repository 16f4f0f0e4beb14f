/*
 * Passes a MARC record through script objects laid out by an XML filter definition. Load reads the
 * definition. DoRecord starts at the root, and DoItem creates one object per matching element,
 * using a class name built from the element path. For each object it sets the links and data,
 * calls PreInitial and OnBegin, recurses into child <record> and <field> elements, then calls
 * OnEnd. Assembly must be set before DoRecord.
 */
using System;
using System.Reflection;
using System.Xml;

namespace LanvoTec.MarcDom
{
    // 过滤器文档。按照过滤器定义，让 MARC 记录通过脚本中的各个类
    public class FilterDocument
    {
        public XmlDocument Dom = null;	// 过滤器定义
        public Assembly Assembly = null;	// 编译好的脚本所在的 Assembly

        public void Load(string strFileName)
        {
            this.Dom = new XmlDocument();
            this.Dom.Load(strFileName);
        }

        // 处理一条记录。记录为 24 字符头标区，然后是各个字段 (字段名 + 内容 + 字段结束符 char 30)
        public void DoRecord(string strRecord)
        {
            XmlElement root = this.Dom.DocumentElement;
            // A root named filter gives class "__filter"; passing null as filterRoot makes the
            // root object its own FilterRoot.
            DoItem(root, "__" + root.Name, null, null, strRecord, strRecord);
        }

        void DoItem(XmlElement node,
            string strClassName,
            FilterItem container,
            FilterItem filterRoot,
            string strData,
            string strRecord)
        {
            // If no type has this name, CreateInstance returns null and the next line throws.
            FilterItem item = (FilterItem)this.Assembly.CreateInstance(strClassName);
            item.Document = this;
            item.Container = container;
            item.FilterRoot = filterRoot == null ? item : filterRoot;
            item.Data = strData;
            item.PreInitial();
            item.OnBegin();

            foreach (XmlElement child in node.SelectNodes("*"))
            {
                // 类名中的序号是元素在定义中的顺序号，从 1 开始 (根元素之后，它前面的元素个数加一)
                int nIndex = child.SelectNodes("preceding::* | ancestor::*").Count;
                string strChildName = strClassName + "+__" + child.Name + nIndex;

                // A <record> child receives the whole record again; other element names are
                // ignored.
                if (child.Name == "record")
                    DoItem(child, strChildName, item, item.FilterRoot, strRecord, strRecord);
                else if (child.Name == "field")
                {
                    // The leader is skipped (Min guards short strings) and the rest is split on
                    // char 30; the empty piece after the last terminator fails the length check
                    // below.
                    string[] fields = strRecord.Substring(Math.Min(24, strRecord.Length)).Split((char)30);
                    foreach (string strField in fields)
                    {
                        // Each field whose first three characters match gets its own object,
                        // holding the content without the name, in record order.
                        if (strField.Length >= 3 && strField.Substring(0, 3) == child.GetAttribute("name"))
                            DoItem(child, strChildName, item, item.FilterRoot, strField.Substring(3), strRecord);
                    }
                }
            }

            // Runs after all children have been handled.
            item.OnEnd();
        }
    }
}
