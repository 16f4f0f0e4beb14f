/*
 * Base class for script objects. DoItem fills these four fields, calls PreInitial and OnBegin
 * before the child elements and OnEnd after them.
 */
namespace LanvoTec.MarcDom
{
    // 过滤器脚本中各个类的基类
    public class FilterItem
    {
        public FilterDocument Document = null;	// 运行本对象的过滤器文档
        public FilterItem Container = null;	// 容器对象。__filter 的为 null
        public FilterItem FilterRoot = null;	// 顶层的 __filter 对象
        public string Data = "";	// 本对象所代表的内容

        public virtual void PreInitial()
        {
        }

        public virtual void OnBegin()
        {
        }

        public virtual void OnEnd()
        {
        }
    }
}
