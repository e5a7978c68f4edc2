/*
 * Lets the user match each target field of an import to one of the spreadsheet's columns, and
 * remembers that choice in LDB.Cfg for each import type. OnLoad reads these values from args:
 * "type" names the saved mapping, "options" lists the spreadsheet columns with id and title,
 * "cols" lists the fields with field, title and require, and the optional "owner_type" and
 * "owner_id" control the owner selector. Each field row starts on the option whose title equals
 * the field's title. A saved mapping replaces that choice, but only while its hash still matches
 * the current option titles. OnClickOK validates the rows, writes the owner and the db/xls pairs
 * back into args, and saves the mapping.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "common/import/import_field.html", Title = "导入字段选择", Width = 700, Height = 350)]
    class ImportFieldWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {

            // The key is built from the import type, so type 5 reads "import_5_map". The empty
            // default means there is no saved mapping.
            var json = LDB.Cfg.Get("import_" + args["type"] + "_map", string.Empty);
            Dictionary<string, object> map = null;
            if (!string.IsNullOrEmpty(json))
            {
                // The decoded dictionary holds "f<field>" keys with option ids and a "hash" key,
                // which is the shape OnClickOK writes.
                map = (Dictionary<string, object>)JSON.Decode(json);
            }

            if (args.ContainsKey("owner_type"))
            {
                int ownerType = (int)args["owner_type"];
                // Any positive owner type shows the owner block; types 2 and 3 then adjust the
                // selector further below.
                if (ownerType > 0)
                {
                    Q("#owner").SetStyleAttr("display", "block", true);
                }
                if (ownerType == 2)
                {
                    // For type 2, the value-0 option is hidden. If a second option exists it is
                    // selected, so a real owner is preselected.
                    Q("#owner_id option[value='0']").SetStyleAttr("display", "none", true);
                    if (Q("#owner_id option:nth-child(2)") != null)
                    {
                        Q("#owner_id").SetValue(Q("#owner_id option:nth-child(2)").Attr("value"), true);
                    }
                }
                if (ownerType == 3)
                {
                    if (args.ContainsKey("owner_id"))
                    {
                        int ownerId = (int) args["owner_id"];
                        if (ownerId > 0)
                        {
                            // For type 3 with a positive owner_id, the selector is set to that
                            // owner and disabled so it cannot be changed.
                            Q("#owner_id").SetValue(ownerId, true).SetState(ElementState.STATE_DISABLED);
                        }
                    }
                }
            }

            Element menu = Q(".temp > menu > div");
            List<string> optionsStr = new List<string>();
            // Each option becomes a li in the template menu, with the option id as its value. Its
            // title is also collected for the hash check.
            foreach (Dictionary<string, object> opt in (object[])args["options"])
            {
                menu.Append(new Element("li", opt["title"]).SetAttr("value", opt["id"]), true);
                optionsStr.Add((string)opt["title"]);
            }

            // The saved mapping is dropped when the MD5 of the comma-joined titles differs from
            // the stored hash. For example, a mapping saved for "Name,Qty" is ignored once the
            // columns are "Name,Price,Qty", so stale column ids are not reused. A map with no hash
            // key is kept.
            if (map != null && map.ContainsKey("hash") && String.Join(",", optionsStr.ToArray()).MD5String() != (string) map["hash"])
            {
                map = null;
            }

            Element menuList = Q("#field_list");
            Element templ = Q(".temp > table > tr");
            foreach (Dictionary<string, object> cell in (object[])args["cols"])
            {
                // The template row is cloned and tagged with rec_id set to the field; OnClickOK
                // reads it back with RecId().
                Element tr = templ.Clone().SetAttr("rec_id", cell["field"]);
                // require is stored as 1 or 0 in the first cell's data, which the unmap button and
                // OnClickOK both test.
                tr.Q("td:first-child").SetText(cell["title"]).SetData("require", cell["require"].ToBool() ? 1 : 0);
                menuList.Append(tr, true);
                // Auto-matching needs exact title equality; if several options share a title, the
                // last one wins.
                foreach (Dictionary<string, object> opt in (object[])args["options"])
                {
                    if ((string)cell["title"] == (string)opt["title"])
                    {
                        tr.Q("button").SetValue(opt["id"]);
                    }
                }
                // The saved choice is applied after the auto-match, so it takes precedence,
                // including a saved 0 that clears the field.
                if (map != null && map.ContainsKey("f" + cell["field"]))
                {
                    tr.Q("button").SetValue(map["f" + cell["field"]]);
                }
            }
        }

        [Click("#btn_unmap")]
        void OnClickUnmap()
        {
            // Sets the button to 0 on every row whose first cell is not required; required rows
            // keep their choice.
            ForEach(element =>
            {
                element.Parent.Q("button").SetValue(0);
            }, "#field_list td[data-require=0]");
        }

        [Click("#btn_ok")]
        void OnClickOK()
        {
            // owner_id is written into args before validation, so it is already set even if the
            // dialog stays open.
            int ownerId = Q("#owner_id").GetValue().ToInteger();
            args["owner_id"] = ownerId;
            // Owner types above 1 require a nonzero owner.
            if (args.ContainsKey("owner_type") && args["owner_type"].ToInteger() > 1 && ownerId == 0)
            {
                Alert("请选择货主", false, Title);
                return;
            }
            List<object> maps = new List<object>();
            Dictionary<string, object> map = new Dictionary<string, object>();
            // For each row, a positive value adds a {db: rec_id, xls: option id} pair, while 0 on
            // a required row aborts with an alert naming that field. Every row gets an f<rec_id>
            // entry, so a field left unmapped stays unmapped next time.
            foreach (Element it in Q("#field_list").Rows())
            {
                int value = (int)it.Q("button").GetValue();
                long recId = it.RecId();
                if (value > 0)
                {
                    maps.Add(new Dictionary<string, object>()
                    {
                        {"db", recId},
                        {"xls", value}
                    });
                }
                else
                {
                    Element td = it.Q("td:first-child");
                    if (td.GetData("require", 0) > 0)
                    {
                        Alert("字段“" + td.GetText() + "”是必选项，请选择！", true, Title);
                        return;
                    }
                }
                map["f" + recId] = value;
            }
            // At least one field must be mapped.
            if (maps.Count == 0)
            {
                Alert("请选择要导入的字段！", true, Title);
                return;
            }
            args["map"] = maps;
            List<string> optionsStr = new List<string>();
            foreach (Dictionary<string, object> opt in (object[])args["options"])
            {
                optionsStr.Add((string)opt["title"]);
            }
            // The hash is computed the same way as in OnLoad, so the mapping is reused only for an
            // identical list of option titles.
            map["hash"] = String.Join(",", optionsStr.ToArray()).MD5String();
            LDB.Cfg["import_" + args["type"] + "_map"] = JSON.Stringify(map);
            EndDialog(IDOK);
        }
    }
}
