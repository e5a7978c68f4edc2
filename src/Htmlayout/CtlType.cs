/*
 * Lists the control kinds the Htmlayout engine reports for an element. Members have no explicit
 * values, so they are numbered from 0 in declaration order. Inserting or reordering a member would
 * shift every later value away from the native definitions named below.
 */
namespace Htmlayout
{
    /*
    * These constants are defined in htmldom.h, submit.cpp
    * 
    * For C# auto layout
    */
    public enum CtlType : uint
    {
        CTL_NO,                       //NOT INPUT VALUE
        CTL_UNKNOWN,                  //INPUT VALUE
        CTL_EDIT,
        CTL_NUMERIC,
        CTL_BUTTON,
        CTL_CHECKBOX,
        CTL_RADIO,
        CTL_SELECT_SINGLE,
        CTL_SELECT_MULTIPLE,
        CTL_DD_SELECT,
        CTL_TEXTAREA,
        CTL_HTMLAREA,
        CTL_PASSWORD,
        CTL_PROGRESS,
        CTL_SLIDER,
        CTL_DECIMAL,
        CTL_CURRENCY,
        CTL_SCROLLBAR,
        CTL_HYPERLINK,
        CTL_MENUBAR,
        CTL_MENU,
        CTL_MENUBUTTON,
        CTL_CALENDAR,
        CTL_DATE,
        CTL_TIME,
        CTL_FRAME,
        CTL_FRAMESET,
        CTL_GRAPHICS,
        CTL_SPRITE,
        CTL_LIST,
        CTL_RICHTEXT,
        CTL_TOOLTIP,
        CTL_HIDDEN,
        CTL_URL,
        CTL_TOOLBAR,
        CTL_FORM,
    };

}
