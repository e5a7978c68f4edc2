/*
 * Lists three operation kinds: look, edit and copy.
 */
using System.Windows.Forms;
using RaldeRix.Model;
using RaldeRix.Service;
using Htmlayout;
using CommonUtil;

namespace RaldeRix.Control
{
    internal enum OperatorType
    {
        LOOK,
        EDIT,
        COPY
    }
}
