using System.Windows.Forms;
using RaldeRix.Model;
using RaldeRix.Service;
using RaldeRix.Model.BaseBusiness;
using RaldeRix.Service.Printer.Base;
using RaldeRix.Service.Printer;
using Htmlayout;
using RaldeRix.Service.SearchService;
using CommonUtil;
using RaldeRix.Service.Conf;
using RaldeRix.Business.GoodsConvert;

namespace RaldeRix.Control
{
    /// <summary>
    /// Mode a form opens in: view only, edit, or copy.
    /// </summary>
    internal enum OperatorType
    {
        LOOK,
        EDIT,
        COPY
    }
}
