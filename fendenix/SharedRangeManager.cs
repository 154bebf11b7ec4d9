/*
 * A single manager keeps the shared ranges (Excel ranges tied to a page id) in the common
 * LiveComponents list, alongside other component types that its lookups skip. Ranges come in
 * either from a user action (AddNew, which writes at once unless updates are paused) or from
 * stored properties (AddFromProperties, which does not write). Lookups by selection return the
 * first matching share in list order. Shares whose sheet write must be retried go into a locked
 * pending set, which the ribbon is told about and which WritePendingUpdates later drains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Excel = Microsoft.Office.Interop.Excel;

using log4net;
using log4net.Config;
using System.Reflection;
using ixverio;

namespace fendenix
{
    class SharedRangeManager : LiveComponentManager
    {
        static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created eagerly during type initialisation, so every caller of Instance shares one
        /// manager and one pending set.
        /// </summary>
        static readonly SharedRangeManager _instance = new SharedRangeManager();

        /// <summary>
        /// A set, so queuing the same share twice keeps one entry; all three methods that touch it
        /// lock on the set itself.
        /// </summary>
        HashSet<SharedRange> pendingUpdates = new HashSet<SharedRange>();

        private SharedRangeManager()
        {
            SharedRangeMonitor mon = SharedRangeMonitor.Instance;
        }

        public static SharedRangeManager Instance
        {
            get{ return _instance;}
        }

        /// <summary>
        /// The new share gets a null id, no push-only range and an empty name, which
        /// AddFromProperties supplies instead when restoring. Note that PushFirst and active are
        /// passed to the constructor in the opposite order to this signature.
        /// </summary>
        public void AddNew(Excel.Range theRange, Page thePage, int interval, bool PushFirst = false, bool active = false, bool overwriteFormulas = false)
        {

            SharedRange newShare = new SharedRange(theRange, thePage.Id, interval, active, PushFirst, null, null, "", overwriteFormulas);

            LiveComponentManager.LiveComponents.Add(newShare);

            if (!Common.Instance.API.PauseAllUpdates)
            {
                //force the first write
                newShare.UpdateSheet(true);
            }

            // Clearing Saved makes Excel treat the workbook as changed, so the new share is kept
            // on the next save.
            Excel.Workbook wb = theRange.Worksheet.Parent as Excel.Workbook;
            if (wb != null)
                wb.Saved = false;
        }
        
        /// <summary>
        /// Missing keys leave their out values null, which Convert.ToInt32 turns into 0 and
        /// Convert.ToBoolean into false. Restored shares always get PushFirst false and
        /// overwriteFormulas true, and no initial write is made here.
        /// </summary>
        public override LiveComponent AddFromProperties(string id, Dictionary<string, object> properties, Excel.Worksheet ws)
        {
            object page_id;
            object excloc;
            object interval;
            object active;
            object pushOnlyRange;
            object name = null;

            properties.TryGetValue("page_id", out page_id);
            properties.TryGetValue("excel_location", out excloc);
            properties.TryGetValue("interval", out interval);
            properties.TryGetValue("active", out active);
            properties.TryGetValue("push_only_range", out pushOnlyRange);
            properties.TryGetValue("name", out name);

            Excel.Range r = ws.Range[excloc];
            if (r != null)
            {
                // The as casts turn a stored push-only range or name that is not a string into
                // null.
                SharedRange newShare = new SharedRange(r, Convert.ToInt32(page_id), Convert.ToInt32(interval), Convert.ToBoolean(active), false, id, pushOnlyRange as String, name as String, true);
                LiveComponentManager.LiveComponents.Add(newShare);
                return newShare;
            }
            return null;
        }


        /// <summary>
        /// The share is taken out of the pending set too, so a later WritePendingUpdates does not
        /// write it again.
        /// </summary>
        public void Remove(SharedRange shareToRemove)
        {
            LiveComponentManager.LiveComponents.Remove(shareToRemove);
            this.RemoveFromPendingUpdates(shareToRemove);

            Excel.Workbook wb = null;
            // Reading the sheet's parent can throw, for example once the sheet is gone; wb then
            // stays null and the Saved flag is left alone.
            try
            {
                wb = shareToRemove.ExcelSheet.Parent as Excel.Workbook;
            }
            catch { }

            if (wb != null)
                wb.Saved = false;
        }

        internal bool RangeClash(Excel.Range selection)
        {
            // Every component is assessed before the scan, so clashes are checked against current
            // state; the first clashing share returns true.
            LiveComponentManager.AssessAll(false);

            foreach (LiveComponent lc in LiveComponentManager.LiveComponents)
            {
                SharedRange sharedRange = lc as SharedRange;
                if (sharedRange != null)
                {
                    if (sharedRange.Clashes(selection))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses Contains rather than Clashes, so the share must hold the selection, not merely
        /// overlap it; null when none does.
        /// </summary>
        public SharedRange Find(Excel.Range selection)
        {
            if (LiveComponentManager.LiveComponents.Count > 0)
            {
                foreach (LiveComponent lc in LiveComponentManager.LiveComponents)
                {
                    SharedRange sharedRange = lc as SharedRange;
                    if (sharedRange != null)
                    {
                        if (sharedRange.Contains(selection))
                            return sharedRange;
                    }
                }
            }
            return null;
        }

        internal void AddToPendingUpdates(SharedRange share)
        {
            lock (this.pendingUpdates)
            {
                this.pendingUpdates.Add(share);
                // The ribbon is signalled while the lock is still held, after the share is queued.
                iPushPullRibbon.CurrentInstance.SendMessage(LiveComponentManager.NEWPAGECONTENT);
            }
        }

        internal void RemoveFromPendingUpdates(SharedRange sr)
        {
            lock (this.pendingUpdates)
            {
                this.pendingUpdates.Remove(sr);
            }
        }

        internal void WritePendingUpdates()
        {
            lock (this.pendingUpdates)
            {
                if (this.pendingUpdates.Count <= 0)
                    return;

                // Each queued share gets UpdateSheet(true); those returning true leave the set and
                // those returning false stay for the next call. With three queued and one failing,
                // one remains.
                this.pendingUpdates.RemoveWhere(SheetUpdateSuccessful);
            }
        }

        private bool SheetUpdateSuccessful(SharedRange share)
        {
            return share.UpdateSheet(true);
        }

        /// <summary>
        /// Count the number of shares which are active. i.e. not paused
        /// </summary>
        /// <returns>int of active shares</returns>
        public int ActiveShares()
        {

            // Only SharedRange entries with Active set are counted; other component types add
            // nothing.
            return LiveComponentManager.LiveComponents.Count(lc => { SharedRange sr = lc as SharedRange; if(sr != null && sr.Active)    return true;  return false;});
             
        }

        public override Boolean ConnectedStateChangeWarning(Boolean checkActive = true)
        {

            // The dialog appears only when the nag setting is on and either checkActive is false
            // or at least one share is active; otherwise the change goes ahead without asking.
            if (sollaDorConfig.Current.SharedRangeNag && (!checkActive || Instance.ActiveShares() >= 1))
            {
                if (System.Windows.Forms.MessageBox.Show(fendenix.Properties.Resources.IPP_XLL_SHARED_RANGE_NAG,
                    fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    // Any answer other than Yes, including closing the box, cancels the change.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Removes every share that clashes with theRange in a single pass over the list; non-share
        /// components are always kept.
        /// </summary>
        public void RemoveClashingRanges(Excel.Range theRange)
        {
            // Remove all the share ranges clashing with the range.
            LiveComponents.RemoveAll(lc =>
                {
                    SharedRange sr = lc as SharedRange;
                    if (sr != null)
                    {
                        if (sr.Clashes(theRange))
                        {
                            // Each clashing share is switched off and taken out of the pending
                            // updates before it is dropped from the list.
                            sr.Active = false;
                            RemoveFromPendingUpdates(sr);
                            return true;
                        }
                    }
                    return false;
                });
        }

        SharedRange FindActiveShare()
        {
            SharedRange rval = null;
            // Returns early on an empty list, so Excel's selection is not read at all.
            if (LiveComponents.Count < 1)
                return rval;
            try
            {
                // The selection is dynamic because it need not be a range; any error from reading
                // or comparing it is logged and null is returned.
                dynamic selectRange = LiveComponentManager.ExcelApp.Selection;
                if (selectRange != null)
                {
                    foreach (LiveComponent lc in LiveComponents)
                    {
                        SharedRange sr = lc as SharedRange;
                        if (sr != null && sr.Clashes(selectRange))
                        {
                            rval = sr;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) { log.Error(ex.Message); }
            return rval;
        }

        public void SelectFormulaCells(SharedRange selectedShare = null, Boolean displayManageDialog = false)
        {
            try
            {
                // With no share given, falls back to the first share overlapping the current
                // selection; if none is found no dialog opens.
                if (selectedShare == null)
                    selectedShare = FindActiveShare();
                
                if (selectedShare != null)
                {
                    RangePickerDialog rpd = new RangePickerDialog(LiveComponentManager.ExcelApp, selectedShare, displayManageDialog);
                    rpd.Show(null);
                }
            }
            catch (Exception ex) { log.Error(ex.Message); }
        }
        /// <summary>
        /// A null share is ignored; otherwise the address is handed to the share unchanged.
        /// </summary>
        public void AddFormulaCells(SharedRange selectedShare, string formulaRangeAddress)
        {
            if (selectedShare != null)
                selectedShare.SetFormulaRange(formulaRangeAddress);
        }

    } //EOC SharedRangeManager
} //EOF fendenix
