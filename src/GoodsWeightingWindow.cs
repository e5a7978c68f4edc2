/*
 * Drives a goods weighing screen. On load it subscribes the window handle to an electronic scale,
 * so that each weight the scale reports is written into the weight box, and on unload it
 * unsubscribes. Scanning a barcode looks up the goods for the selected owner and binds its spec
 * details. Scanning the same barcode again, or pressing save, writes the current weight to that
 * spec through a database procedure. The field oldBarcode links the scan step to the save step,
 * and OnShowError reports each outcome on one status line: blue for success, red for failure.
 */
using System;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// 货品称重。
    /// </summary>
    [Window(View = "goods/goods_weighting/goods_weighting.html", Title = "货品称重", Width = 800, Height = 450)]
    class GoodsWeightingWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the last barcode whose lookup succeeded. A repeat scan of it triggers a save
        /// instead of a new lookup, and a successful save resets it to empty.
        /// </summary>
        string oldBarcode = string.Empty;

        protected override void OnLoad()
        {
            // Advise returns false when the subscription fails. The callback receives each weight
            // as a decimal and writes it into the weight box.
            if (!ElectronicScale.Advise(Hwnd(), (decimal w) =>
            {
                Q("#edt_weight").SetValue(w, true);
            }))
            {
                OnShowError("电子称链接失败", false);
            }
            else
            {
                OnShowError("电子称链接成功", true);
            }
            SetTimeout(() => {
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
            }, 10);
        }
        protected override void OnUnload()
        {
            // Unsubscribes the same handle that OnLoad and OnClickSetElectronic passed to Advise.
            ElectronicScale.Unadvise(this.Hwnd());
        }

        /// <summary>
        /// 输入条码。
        /// </summary>
        [Click("#btn_input_barcode")]
        void OnClickInputBarcode()
        {
            var barcode = Q("#edt_barcode").GetValue().ToString();
            if (string.IsNullOrEmpty(barcode))
            {
                OnShowError("请扫描条码", false);
                return;
            }
            var ownerId = Q("#owner_id").GetValue().ToInteger();
            // A second scan of the same barcode acts as confirmation. For example, scanning A and
            // then A again calls OnClickSave with the spec bound by the first scan.
            if (barcode.Equals(oldBarcode))
            {
                OnClickSave();
                return;
            }

            var specId = 0;
            // A null result means no goods match this barcode under the chosen owner.
            var goods = UtilsFunction.GetGoodsByBarcode(this, barcode, ownerId);
            if (goods == null)
            {
                OnShowError(barcode + " 不存在!", false);
                return;
            }
            specId = goods["spec_id"].ToInteger();
            Q("#goods_spec_info").Bind("goods_spec_get_by_spec_id", specId);
            OnShowError(string.Empty, false);
            // The barcode is recorded only after a successful lookup, so a barcode that failed
            // lookup never counts as a repeat scan.
            oldBarcode = barcode;
            Q("#edt_barcode").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0);
        }

        /// <summary>
        /// 设置电子称。
        /// </summary>
        [Click("#btn_set_electronic")]
        void OnClickSetElectronic()
        {
            // The dialog result is 1 only when the new settings are confirmed. Only then does the
            // window subscribe again, using the same callback as OnLoad.
            if (DoModal<EScaleSettingWindow, bool>(null, false) == 1)
            {
                // After new scale settings the window subscribes again.
                if (!ElectronicScale.Advise(Hwnd(), (decimal w) =>
                    {
                        Q("#edt_weight").SetValue(w, true);
                    }))
                {
                    OnShowError("电子称链接失败", false);
                }
                else
                {
                    OnShowError("电子称链接成功", true);
                }
            }
        }

        /// <summary>
        /// 保存货品重量。
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            var weight = (string)Q("#edt_weight").GetValue();
            // Rejects an empty weight and any value that converts to zero or less, such as the "0"
            // written into the box after each save.
            if (string.IsNullOrEmpty(weight) || weight.ToFloat() <= 0)
            {
                OnShowError("重量异常!", false);
                return;
            }
            // spec_no is filled only by the spec binding in OnClickInputBarcode, so an empty value
            // means no goods has been scanned since the last save.
            if (string.IsNullOrEmpty((string)Q("[field='spec_no']").GetValue()))
            {
                Alert("请扫描货品条码", false, "云仓管理");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }

            try
            {
                // The arguments are, in order: weight type, the weight text and the bound spec id.
                DB.Exec("goods_spec_weight_update", Q("#weight_type").GetValue(), weight, Q("[field='spec_id']").GetValue());
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }

            // After a successful save, the fields, weight and oldBarcode are all reset, so the
            // next scan starts a fresh lookup.
            S("[field]").SetValue(string.Empty);
            Q("#edt_weight").SetValue("0", true);
            oldBarcode = string.Empty;
            OnShowError("保存成功", true);
            Q("#edt_barcode").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0);
        }

        /// <summary>
        /// 显示状态信息。
        /// </summary>
        /// <param name="showMsg">状态信息。</param>
        /// <param name="bSucceed">正确的标识。</param>
        void OnShowError(string showMsg, bool bSucceed)
        {
            var elTxtErr = Q("#txt_error");
            elTxtErr.SetValue(showMsg, true);
            if (bSucceed)
                elTxtErr.SetStyleAttr("color", "blue");
            else
            {
                // Each failure message also returns focus to the barcode box; a success message
                // leaves focus where it is.
                elTxtErr.SetStyleAttr("color", "red");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
            }
        }

    }
}
