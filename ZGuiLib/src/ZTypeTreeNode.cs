/*
 * A TreeNode that carries a type string given at construction, a path string and an attached
 * object.
 */
using System.Windows.Forms;
namespace ZGuiLib
{

    public class ZTypeTreeNode : TreeNode
    {

        public string NDType { get; set; }
        public string NDPath { get; set; }
        public object Dat { get; set; }

        public ZTypeTreeNode(string type)
        {
            NDType = type;
        }
    }

}
