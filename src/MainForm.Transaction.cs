using System;
using System.Text.Json;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;
using System.Management;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        #region Стат. зона Отправки в SAP Запросов:
        /// <summary>
        /// Отправка транзакции.
        /// При viaCommandField = true код вводится в командное поле как /n<T_CODE> и подтверждается SendVKey(0);
        /// если командное поле недоступно или viaCommandField = false, вызывается StartTransaction сессии.
        /// </summary>
        private void StartTransaction(string transactionCode, bool viaCommandField = true)
        {
            // Without a session or with a blank code, nothing is sent and nothing is logged.
            if (sapSession == null || string.IsNullOrWhiteSpace(transactionCode)) return;
            try
            {
                string tc = transactionCode.Trim();
                if (viaCommandField)
                {
                    // Вызов идёт через командное поле с последующим SendVKey(0).
                    object cmd = null;
                    // A failed lookup of the command field counts as "field absent" and falls
                    // through to the session's StartTransaction.
                    try { cmd = sapSession.FindById("wnd[0]/tbar[0]/okcd"); } catch { }
                    if (cmd != null)
                    {
                        ((dynamic)cmd).Text = "/n" + tc;
                        try
                        {
                            dynamic wnd = sapSession.FindById("wnd[0]");
                            if (wnd != null)
                                SafeInvokeMethod(wnd, "SendVKey", 0);
                        }
                        catch { }
                        // Returns even if Enter could not be sent, so StartTransaction is never a
                        // second attempt after the code was typed.
                        return;
                    }
                }
                // Fallback: StartTransaction сессии.
                sapSession.StartTransaction(tc);
            }
            catch (Exception ex)
            {
                // Errors are logged only; callers get no signal that the transaction did not
                // start.
                AddLog(Localization.Get("LogError", new object[] { ex.Message }));
            }
        }

        /// <summary>
        /// Convenience wrapper that discards the message type.
        /// </summary>
        private string GetSapStatusBarMessage()
        {
            string text, messageType;
            GetSapStatusBarMessageEx(out text, out messageType);
            return text;
        }

        /// <summary>
        /// Текст и тип сообщения из wnd[0]/sbar через ReadStatusBarValues.
        /// Используется кэшированный объект кадра; кэш сбрасывается при исключении.
        /// </summary>
        private void GetSapStatusBarMessageEx(out string text, out string messageType)
        {
            text = null;
            messageType = null;
            if (sapSession == null) return;
            try
            {
                dynamic sbar = _cachedSbar;
                // Если кэш пуст — получаем свежий объект.
                if (sbar == null)
                {
                    // The status bar object is looked up on first use and then reused across
                    // calls.
                    sbar = sapSession.FindById("wnd[0]/sbar");
                    _cachedSbar = sbar;
                }
                // Вызываем ReadStatusBarValues через dynamic — CallSiteBinder ищет метод в экземпляре.
                ReadStatusBarValues(sbar, out text, out messageType);
                // Empty text may come from a status bar of a replaced window. One fresh lookup is
                // tried. If that lookup fails, the read runs with null and both outputs end up
                // null.
                if (string.IsNullOrWhiteSpace(text))
                {
                    // Текст пуст — кадр мог устареть, перечитываем его заново.
                    try
                    {
                        sbar = sapSession.FindById("wnd[0]/sbar");
                        _cachedSbar = sbar;
                    }
                    catch
                    {
                        _cachedSbar = null;
                        sbar = null;
                    }
                    ReadStatusBarValues(sbar, out text, out messageType);
                }
            }
            catch
            {
                // Исключение у кадра — сбрасываем кэш при следующем обращении.
                _cachedSbar = null;
            }
        }
        #endregion
    }
}
