/*
 * Extension helpers for Htmlayout elements: selector lookups by the qp or field attribute, plus an
 * unselect_all script call that returns the element so calls can chain.
 */
using Htmlayout;

namespace RaldeRix.Control
{
    public static class ElementExtension
    {
        public static Element QP(this Element self, string name)
        {
            return self.Q(string.Format("[qp={0}]", name));
        }

        public static Element UnselectAll(this Element self)
        {
            self.Xcall("unselect_all");
            return self;
        }

        public static Element Field(this Element self, string name)
        {
            var ele_field = self.Q(string.Format("[field='{0}']", name));

            // When no match is found under self, self itself counts as the match if its own field
            // attribute equals name; otherwise the result is null.
            if (ele_field == null)
            {
                if (self.Attr("field") != name)
                {
                    return null;
                }

                ele_field = self;
            }

            return ele_field;
        }
    }
}
