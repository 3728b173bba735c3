/*
 * Extension methods that shorten the filling of list controls. Add builds a ListItem from text and
 * a value turned into a string, adds it and returns it. AddRange adds items one at a time, and
 * QuickBind sets the text and value fields and then binds a data source.
 */
namespace System.Web.UI.WebControls
{
    using System.Collections.Generic;
    using System.Web.UI.WebControls;

    public static class SystemWebUI_ExtensionMethods7BCA73B06BAB478aA3AC6AC60979BA25
    {
        public static ListItem Add(this ListItemCollection c, string text, string val)
        {
            ListItem item = new ListItem(text, val);
            c.Add(item);
            return item;
        }

        public static ListItem Add(this ListItemCollection c, string text, int val)
        {
            return Add(c, text, val.ToString());
        }

        /// <summary>
        /// A null reference-type val throws NullReferenceException at ToString.
        /// </summary>
        public static ListItem Add<TValue>(this ListItemCollection c, string text, TValue val)
        {
            return Add(c, text, val.ToString());
        }

        public static void AddRange(this ListItemCollection c, IEnumerable<ListItem> items)
        {
            foreach (ListItem item in items)
            {
                c.Add(item);
            }
        }

        public static void QuickBind(this ListControl c, object dataSource, string textDataField, string valueDataField)
        {
            // Both field names are set before DataBind, which reads them when it builds the items.
            c.DataTextField = textDataField;
            c.DataValueField = valueDataField;
            c.DataSource = dataSource;
            c.DataBind();
        }
    }
}
