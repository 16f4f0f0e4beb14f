/*
 * A filter tree over MARC data is formed from nested FilterItem classes: a root, a record node and
 * a field node. Each node copies the shared MyBatch from its MyFilterDocument in PreInitial, which
 * has to run before OnBegin uses Batch. Record ends are counted in the static j, and field data is
 * written to the batch title.
 */
using System.Windows.Forms;

using LanvoTec.MarcDom;
using dp2Batch;
using LanvoTec.Text;

/// <summary>
/// 行过滤器类
/// </summary>
public class __filter : FilterItem
{
    /// <summary>
    /// Static, so one count is shared by every filter instance and is not reset here; after two
    /// records it reads 2.
    /// </summary>
    public static int j = 0;

    MyBatch Batch = null;

    // 得到父亲元素
    public new FilterItem Parent
    {
        get
        {
            return null;
        }
    }

    // 得到树的根
    public new __filter Root
    {
        get
        {
            return (__filter)this.FilterRoot;
        }
    }


    public override void PreInitial()
    {
        // The cast throws InvalidCastException if Document is any other document type.
        MyFilterDocument doc = (MyFilterDocument)this.Document;

        this.Batch = doc.Batch;
    }

    // 记录
    public class __record1 : FilterItem
    {
        MyBatch Batch = null;

        // 得到父亲元素
        public new __filter Parent
        {
            get
            {
                return (__filter)this.Container;
            }
        }

        // 得到树的根
        public new __filter Root
        {
            get
            {
                return (__filter)this.FilterRoot;
            }
        }

        public override void PreInitial()
        {
            MyFilterDocument doc = (MyFilterDocument)this.Document;

            this.Batch = doc.Batch;
        }

        public override void OnBegin()
        {
        }

        public override void OnEnd()
        {
            // Runs once per record end, so j counts finished records.
            j++;
        }

        // 字段
        public class __field2 : FilterItem
        {
            MyBatch Batch = null;

            // 得到父亲元素
            public new __record1 Parent
            {
                get
                {
                    return (__record1)this.Container;
                }
            }

            // 得到树的根
            public new __filter Root
            {
                get
                {
                    return (__filter)this.FilterRoot;
                }
            }

            public override void PreInitial()
            {
                MyFilterDocument doc = (MyFilterDocument)this.Document;

                this.Batch = doc.Batch;
            }

            public override void OnBegin()
            {
                // Each call overwrites the title, so the data of the last field to begin is what
                // remains.
                Batch.Title = this.Data;
            }        
        }

    }
}
