using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Control;

using Htmlayout;

namespace RaldeRix.Service
{
	public partial class PrintTemplate
	{
	}
}
