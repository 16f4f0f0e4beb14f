/*
 * Reads an XML attribute, turning a missing one into "" so callers can parse or store it directly.
 */
using System.Xml;

namespace LanvoTec.Xml
{
    public class DomUtil
    {
        // 得到属性值。属性不存在时返回 ""
        public static string GetAttr(XmlNode node,
            string strName)
        {
            XmlAttribute attr = node.Attributes[strName];
            if (attr == null)
                return "";
            return attr.Value;
        }
    }
}
