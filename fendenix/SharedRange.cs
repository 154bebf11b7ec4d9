/*
 * Keeps an Excel range in step with a remote page, pushing local cell edits out as deltas and
 * writing pulled deltas back into the sheet. The constructor resolves the page, copies the
 * interval onto it and hooks SheetChange. When pushFirst is set, the first eligible ShouldPush
 * call runs a full push through ManualAction. Its completion callback,
 * OnInitialPushRequestComplete, takes a pull reference and subscribes to the page's DeltaUpdates.
 * Incoming deltas queue in _pendingPulls and are written by UpdateSheet, which skips the push-only
 * FormulaRange cells. A static counter supplies a fresh PullId whenever Active or Interval
 * changes, so the proxy registration can be swapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using System.Net;

using log4net;
using System.Reflection;


using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;
using ixverio;

namespace fendenix
{
    internal sealed class SharedRange : LiveComponent
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Fields
        /// <summary>
        /// Shared by every instance; the NextPullId getter increments before returning, so the
        /// first id handed out is 100001.
        /// </summary>
        private static int _nextPullId = 100000; // to make it easier to identify these calls when debugging (starts higher that it normally does by default)

        /// <summary>
        /// Backing field for FormulaRange: cells whose values are pushed to the page but never
        /// overwritten by pulls.
        /// </summary>
        private Range _pushOnlyRange = null;
        /// <summary>
        /// Deltas received from the page wait here until UpdateSheet applies them in arrival order;
        /// OnPagePulled and UpdateSheet both lock on this list object.
        /// </summary>
        private List<ixverio.DeltaContent> _pendingPulls = new List<ixverio.DeltaContent>();

        private bool _active = true;
        private int _interval = Common.DEFAULT_PULL_INTERVAL;

        private string _statusMsg;

        /// <summary>
        /// Indices returned by DisplayImageIndex for the red, amber and green states.
        /// </summary>
        private const int IMAGE_GREEN = 3;
        private const int IMAGE_AMBER = 7;
        private const int IMAGE_RED = 11;

        /// <summary>
        /// While true, the next eligible ShouldPush call performs a full push instead of a delta
        /// push; InitialFullPush clears it.
        /// </summary>
        private bool _initialFullPushRequired = true;
        #endregion

        private static int NextPullId
        {
            get { return _nextPullId += 1; }
        }

        internal Excel.Range ExcelRange { get; set; }
        /// <summary>
        /// ExcelRange minus FormulaRange: the cells that pulled values are written into when no
        /// push-only cells are defined.
        /// </summary>
        private Excel.Range UpdateRange { get; set; }
        private ixverio.Content LastContent { get; set; }
        private int PullId { get; set; }

        /// <summary>
        /// Assigning recomputes UpdateRange, so the pull target never includes the new push-only
        /// cells.
        /// </summary>
        public Excel.Range FormulaRange
        {
            get
            {
                return _pushOnlyRange;
            }
            set
            {
                _pushOnlyRange = value;
                ResetUpdateRange();
            }
        }

        private void ResetUpdateRange()
        {
            if (FormulaRange != null)
            {
                // NegativeJoin returns null if every cell is excluded or the join fails, leaving
                // UpdateRange null.
                UpdateRange = NegativeJoin(ExcelRange, FormulaRange);
            }
            else
            {
                UpdateRange = ExcelRange;
            }
        }

        /// <summary>
        /// With pushFirst the range's content goes to the page once before pulls are taken;
        /// without it the share subscribes at once. The push-only cells are the stored
        /// pushOnlyRange, else the range's formula cells unless overwriteFormulas is set.
        /// </summary>
        public SharedRange(Range theRange, int pageId, int interval, bool active, bool pushFirst, string id = null, string pushOnlyRange = null, string name = "", bool overwriteFormulas = false)
            : base(id)
        {
            // ExcelRange and ExcelSheet must be set first, because ResetUpdateRange,
            // SetFormulaRange and ScanForFormulas all read them.
            ExcelRange = theRange;
            ExcelSheet = theRange.Worksheet;
            PageId = pageId;
            _interval = interval;
            _active = active;
            _initialFullPushRequired = pushFirst;
            if (!string.IsNullOrEmpty(name))
            {
                Name = name;
            }
            // Gives UpdateRange = ExcelRange for now; SetFormulaRange or ScanForFormulas reset it
            // again through the FormulaRange setter.
            ResetUpdateRange();
            if (!string.IsNullOrEmpty(pushOnlyRange))
            {
                SetFormulaRange(pushOnlyRange);
            }
            else if (!overwriteFormulas)
            {
                // With overwriteFormulas and no stored address, FormulaRange stays null, so pulled
                // values overwrite formula cells.
                ScanForFormulas();
            }

            Page = Common.Instance.API.GetPageById(PageId);
            if (Page != null)
            {
                Page.PushInterval = _interval;
                Page.PullInterval = _interval;
                // Calling the initial-push callback directly registers the pull reference and the
                // DeltaUpdates subscription now; with pushFirst this only happens once
                // ManualAction's push completes. If Page is null, neither is set up here.
                if (!pushFirst)
                {
                    OnInitialPushRequestComplete(null, Page);
                }
            }
            ExcelApp.SheetChange += ExcelApp_SheetChange;
        }

        /// <summary>
        /// Undoes what the constructor and OnInitialPushRequestComplete set up, then marks the
        /// workbook unsaved; that can throw if the sheet is no longer reachable, and the error is
        /// only logged at debug level.
        /// </summary>
        public override void Remove()
        {
            ExcelApp.SheetChange -= ExcelApp_SheetChange;
            if (Page != null)
            {
                Page.DeltaUpdates -= OnPagePulled;
            }
            // A PullId of 0 means no pull reference was ever taken.
            if (PullId != 0)
            {
                RemoveFromPullReferences(PullId);
            }
            SharedRangeManager.Instance.Remove(this);
            try
            {
                MarkUnsaved();
            }
            catch (Exception ex)
            {
                log.Debug(ex.Message);
            }
        }

        public override string ExcelType { get { return "Range"; } }

        public override string IpushPullType { get { return "MANAGED"; } }

        public override string IpushPullOperation { get { return "SHARE"; } }

        #region LiveComponent
        public override LiveComponentManager Manager
        {
            get { return SharedRangeManager.Instance; }
        }

        public override bool Active
        {
            get { return _active; }
            set { UpdateActive(value); }
        }

        /// <summary>
        /// _active is assigned before AddToPullReferences because that call passes the current flag
        /// to the proxy. On activation the page is pulled, queued deltas are written, and local
        /// edits made while inactive are pushed, in that order.
        /// </summary>
        private void UpdateActive(bool newActive)
        {
            if (_active != newActive)
            {
                _active = newActive;

                int oldPullID = AddToPullReferences();
                RemoveFromPullReferences(oldPullID);

                MarkUnsaved();

                if (newActive && Page != null && !Common.Instance.API.PauseAllUpdates)
                {
                    // The pull is requested before PushIfChanged computes local differences
                    // against Page.Content.
                    Page.PullStatic();
                    UpdateSheet();
                    PushIfChanged();
                }
            }
        }

        public override int Interval
        {
            get { return _interval; }
            set { UpdateInterval(value); }
        }

        /// <summary>
        /// Same swap as UpdateActive: the page intervals and a freshly registered pull reference
        /// pick up the new value, and the old reference is then dropped.
        /// </summary>
        private void UpdateInterval(int newInterval)
        {
            if (_interval != newInterval)
            {
                // re-subscribe
                _interval = newInterval;

                if (Page != null)
                {
                    Page.PushInterval = _interval;
                    Page.PullInterval = _interval;
                }

                int oldPullID = AddToPullReferences();
                RemoveFromPullReferences(oldPullID);

                MarkUnsaved();
            }
        }

        /// <summary>
        /// Handler for the page's DeltaUpdates event. It only queues the content; the cells are
        /// written later by UpdateSheet, which the manager runs from its pending-update list.
        /// </summary>
        private void OnPagePulled(object page, DeltaContentEventArgs args)
        {
            // ignore if content is null or empty, or page is not same instance
            if (args.Content == null || args.Content.Empty || Page == null || Page != page)
            {
                return;
            }

            lock (_pendingPulls)
            {
                _pendingPulls.Add(args.Content);
            }
        }

        /// <summary>
        /// Fires for edits on any sheet. ShouldPush runs first and may itself start the initial
        /// full push; after that an invalid range removes the share.
        /// </summary>
        private void ExcelApp_SheetChange(object sheetObject, Excel.Range target)
        {
            if (!ShouldPush())
            {
                return;
            }

            if (!IsValid())
            {
                Remove();
                return;
            }

            Excel.Worksheet sheet = sheetObject as Excel.Worksheet;
            if (sheet != null && sheet == this.ExcelSheet)
            {
                try
                {
                    // Intersect returns null when the edit lies wholly outside the shared range,
                    // so only edits inside it are pushed, and only those cells are compared.
                    Range changedCells = ExcelApp.Intersect(this.ExcelRange, target);
                    if (changedCells != null)
                    {
                        PushIfChanged(changedCells);
                    }
                }
                catch (Exception)
                {
                    // ignore changes that can't be assessed
                }
            }
        }

        /// <summary>
        /// Shared gate for pushing and pulling: active, logged in, not globally paused, and a page
        /// was found.
        /// </summary>
        private bool ShouldSync()
        {
            return Active
                    && Common.Instance.API.LoggedIn
                    && !Common.Instance.API.PauseAllUpdates
                    && Page != null;
        }

        /// <summary>
        /// Has a side effect: the first call that passes the gate starts the full push and returns
        /// false, so that edit is not also sent as a delta. Afterwards deltas go out only once
        /// Page.Content reports Received, so nothing is diffed against content that has not yet
        /// arrived.
        /// </summary>
        private bool ShouldPush()
        {
            if (ShouldSync() && !IsEditing())
            {
                if (_initialFullPushRequired)
                {
                    InitialFullPush();
                    return false;
                }
                else
                {
                    return Page.Content.Received;
                }
            }
            return false;
        }

        /// <summary>
        /// User initiated push
        /// </summary>
        public override void ManualAction(Action<ixverio.iPPStatus, ixverio.Page> callBack = null)
        {
            // Pushes the whole range, formats included, as one content object. InitialFullPush
            // passes OnInitialPushRequestComplete as the callback; otherwise OnPushRequestComplete
            // is used. Failures are logged, not rethrown.
            if (Page == null)
            {
                return;
            }

            // push complete page
            try
            {
                Content content = Common.Instance.RangeConverter.RangeToIPPContent(this.ExcelRange);
                if (content != null)
                {
                    if (callBack == null)
                    {
                        callBack = OnPushRequestComplete;
                    }
                    Page.Push(content, callBack);
                    StatusMessage = Page.LastPushStatusString;
                }

            }
            catch (Exception ex)
            {
                log.ErrorFormat("Shared range - full push failed: {0}", ex);
            }
        }

        /// <summary>
        /// With changedCells, only those cells are compared against Page.Content; without them the
        /// whole range is compared. An invalid range removes the share, and an empty delta sends no
        /// request.
        /// </summary>
        internal void PushIfChanged(Excel.Range changedCells = null)
        {
            if (!IsValid())
            {
                Remove();
                return;
            }

            if (!ShouldPush())
            {
                return;
            }

            ixverio.DeltaContent outgoingDeltas;

            if (changedCells != null)
            {
                outgoingDeltas = Common.Instance.RangeConverter.GetDeltaChanges(Page.Content, this.ExcelRange, changedCells);
            }
            else
            {
                outgoingDeltas = Common.Instance.RangeConverter.GetDeltaChanges(Page.Content, this.ExcelRange, false);
            }

            if (!outgoingDeltas.Empty)
            {
                log.InfoFormat("PushIfChanged found delatas to push: page:{0}", Page.Name);
                Page.PushDelta(outgoingDeltas, OnPushRequestComplete);
            }
        }

        /// <summary>
        /// A Forbidden or Unauthorized reply shows the fixed no-access text instead of the page's
        /// push status.
        /// </summary>
        public void OnPushRequestComplete(ixverio.iPPStatus status, ixverio.Page page)
        {
            if (status.Code == HttpStatusCode.Forbidden || status.Code == HttpStatusCode.Unauthorized)
            {
                StatusMessage = Properties.Resources.IPP_XLL_ERROR_NO_PAGE_ACCESS;
                return;
            }
            StatusMessage = page.LastPushStatusString;
        }

        /// <summary>
        /// Checked in priority order: missing page, no write access, inactive, globally paused. The
        /// stored message shows only when none of these holds, so values set through the setter can
        /// stay hidden.
        /// </summary>
        public override string StatusMessage
        {
            get
            {
                if (Page == null)
                {
                    return Properties.Resources.IPP_XLL_ERROR_PAGE_NOT_FOUND;
                }
                else if (!Page.WriteAccess)
                {
                    return Properties.Resources.IPP_XLL_ERROR_NO_PAGE_ACCESS;
                }
                else if (!Active)
                {
                    return Properties.Resources.IPP_XLL_SYNC_INACTIVE;
                }
                else if (Common.Instance.API.PauseAllUpdates)
                {
                    return Properties.Resources.IPP_XLL_SYNC_RIBBON_PAUSED;
                }
                else
                {
                    return _statusMsg;
                }
            }
            protected set
            {
                _statusMsg = value;
            }
        }

        /// <summary>
        /// Callback given to the pull proxy by AddToPullReferences. For example "OK [ref 5]"
        /// becomes "OK ". The share is then queued with the manager so that UpdateSheet runs for
        /// it.
        /// </summary>
        private void OnPagePulled(int pullID, string statusMessage)
        {
            // Keeps only the text before the first '['; a message with no '[' is kept whole.
            StatusMessage = statusMessage.Split('[')[0];
            SharedRangeManager.Instance.AddToPendingUpdates(this);
        }

        /// <summary>
        /// The status and page arguments are not read, and the constructor passes null for status.
        /// Registration uses this.Page and happens whatever the push outcome was.
        /// </summary>
        public void OnInitialPushRequestComplete(ixverio.iPPStatus status, ixverio.Page page)
        {
            // A pull reference taken earlier (Active or Interval changed first) is swapped out.
            int oldPullID = AddToPullReferences();
            RemoveFromPullReferences(oldPullID);
            Page.DeltaUpdates += new EventHandler<DeltaContentEventArgs>(OnPagePulled);
        }
        public override bool IsForThisWorkbook(Excel.Workbook wb)
        {
            // True only when the workbook is the same object as the parent of this share's sheet.
            if (wb == this.ExcelSheet.Parent as Excel.Workbook)
            {
                return true;
            }
            return false;
        }
        public override string ExcelLocation(bool external = true)
        {
            return LiveComponentManager.GetRangeAddress(this.ExcelRange, external);
        }

        /// <summary>
        /// Reading the address is only a probe: it throws once the COM range can no longer be
        /// resolved, and that marks the share invalid.
        /// </summary>
        public override bool IsValid()
        {
            bool valid = true;
            try
            {
                // use of xla1 address is irrelevant
                var address = this.ExcelRange.Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1];
            }
            catch (Exception)
            {
                valid = false;
            }
            return valid;
        }
        #endregion

        /// <summary>
        /// Tests if the supplied range *appears* to intersect with this shared range
        /// This is mainly used if the user has selectged a push-only area and we need to check if the selected range is valid and doesn't clash with existing objects
        /// </summary>
        /// <param name="selection">The user seleted range (highlighted) that will be selected on commit</param>
        /// <returns>True if they intersect, false otherwise</returns>
        public bool Clashes(Range selection)
        {
            // Any overlap counts as a clash; an error from either range reports no clash.
            bool retVal = false;
            try
            {
                if (ExcelRange.Application.Intersect(ExcelRange, selection) != null)
                {
                    retVal = true;
                }
            }
            catch (Exception)
            {
                // don't care, something wrong with one of the ranges - ignore them
            }
            return retVal;
        }


        /// <summary>
        /// Tests if the supplied range is contained with this shared range
        /// This is mainly used if the user has selectged a push-only area and we need to check if the selected range is valid
        /// </summary>
        /// <param name="selection">The user seleted range (highlighted) that will be selected on commit</param>
        /// <returns>True if the selection is contained, false otherwise</returns>
        public bool Contains(Range selection)
        {
            // The count check rules out larger selections cheaply. The selection is contained when
            // intersecting it with the shared range keeps every cell: for a 4-cell selection, an
            // intersection of 4 gives true and an intersection of 3 gives false.
            try
            {
                if (selection.Count <= ExcelRange.Count)
                {
                    Range intersection = selection.Application.Intersect(selection, ExcelRange);
                    if (intersection != null && intersection.Count == selection.Count)

                    {
                        return true;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        public override void Select()
        {
            if (ExcelRange == null)
            {
                return;
            }

            try
            {
                // The sheet is selected first because Excel only selects ranges on the active
                // sheet; failures are logged.
                Excel.Worksheet sheet = ExcelRange.Parent as Excel.Worksheet;
                if (sheet != null)
                {
                    sheet.Select(Type.Missing);
                    ExcelRange.Select();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Clearing Workbook.Saved makes Excel treat the workbook as changed, so a changed share
        /// setting prompts a save.
        /// </summary>
        private void MarkUnsaved()
        {
            Excel.Workbook wkb = this.ExcelSheet.Parent as Excel.Workbook;
            if (wkb != null)
            {
                wkb.Saved = false;
            }
        }

        public override int DisplayImageIndex
        {
            get
            {
                // Red covers a missing page, a failed last push or no write access, and it takes
                // precedence over amber for inactive or paused.
                if (Page == null || !Page.LastPushHTTPRequestWasSuccessful || !Page.WriteAccess)
                {
                    return IMAGE_RED;
                }
                else if (!Active || Common.Instance.API.PauseAllUpdates)
                {
                    return IMAGE_AMBER;
                }
                else
                {
                    return IMAGE_GREEN;
                }
            }
        }

        #region Excel Sheet Manipulation

        /// <summary>
        /// Value2 returns a 1-based two-dimensional array for several cells but a bare value for
        /// one cell. That value is wrapped in a 1x1 array with lower bounds 1, so callers can index
        /// [1,1] either way. Returns null if reading fails.
        /// </summary>
        private object[,] GetRangeValues()
        {
            object[,] values = null;
            try
            {
                values = this.ExcelRange.Value2 as object[,];
                if (values == null)
                {
                    values = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });
                    values[1, 1] = this.ExcelRange.Value2;
                }
            }
            catch (Exception ex)
            {
                log.Error("Shared Range: Failed to read values from excel range", ex);
            }
            return values;
        }

        /// <summary>
        /// Returns true at once when nothing is queued. While a cell is being edited it returns
        /// false and keeps the queue for a later call. On success, every queued delta is applied
        /// and the queue is cleared.
        /// </summary>
        internal bool UpdateSheet(bool retryOnFail = true)
        {
            bool update = false;

            lock (_pendingPulls)
            {
                if (_pendingPulls.Count == 0)
                {
                    return true;
                }

                if (!IsEditing())
                {
                    object[,] values = null;
                    try
                    {
                        if (FormulaRange == null)
                        {
                            // Without push-only cells, values are read once, all deltas are
                            // applied to the array in memory, and the array is written back in a
                            // single assignment.
                            values = this.UpdateRange.Value2 as object[,];
                            if (values == null)
                            {
                                values = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });
                                values[1, 1] = this.UpdateRange.Value2;
                            }

                            foreach (DeltaContent content in _pendingPulls)
                            {
                                Common.Instance.RangeConverter.UpdateExcelValues(values, content);
                            }

                            this.UpdateRange.Value = values;
                        }
                        else
                        {
                            foreach (DeltaContent content in _pendingPulls)
                            {
                                // With push-only cells, the converter writes each delta into
                                // ExcelRange itself, given FormulaRange to leave alone.
                                Common.Instance.RangeConverter.UpdateExcelValues(this.ExcelRange, this.FormulaRange, content);
                            }
                        }

                        update = true;

                        // remove from list
                        _pendingPulls.Clear();
                    }
                    catch (Exception ex)
                    {
                        // Only this COM error code leads to rebuilding the range; any other error
                        // is logged and the queue is kept for the next call.
                        if (ex.HResult == -2146827864)
                        {
                            if (IsValid())
                            {
                                if (retryOnFail)
                                {
                                    // might need to recreate range in situations where fields have been added to table
                                    // This catches cases where it still thinks there are 9 columns, but the user has added an additional column to a table
                                    // Exception : 0x800A01A8
                                    try
                                    {
                                        log.Error("Excel returned 0x800A01A8... retrying");
                                        this.ResetUpdateRange();
                                        // Passing false limits the retry to one level. Its result
                                        // is discarded, so this call still returns false even if
                                        // the retry succeeds.
                                        UpdateSheet(false);
                                    }
                                    catch (Exception ex2)
                                    {
                                        log.Error("UpdateSheet: Failed to recreate disconnected range", ex2);
                                        return update;
                                    }
                                }
                            }
                            else
                            {
                                // A range that can no longer be resolved removes the share from
                                // its manager and events.
                                this.Remove();
                            }
                        }
                        else
                        {
                            log.Error("UpdateSheet: Failed to update values in excel range", ex);
                            return update;
                        }
                    }
                }
            }

            // After pulls land, the whole range is compared again, so push-only cells whose values
            // differ from Page.Content are sent to the page.
            if (this.FormulaRange != null)
            {
                this.PushIfChanged();
            }

            return update;
        }
        /// <summary>
        /// Returns the cells of range1 that are not in range2, unioned one cell at a time. For
        /// example A1:B2 minus B2 gives A1, B1 and A2. If range2 is null or empty, range1 itself is
        /// returned. On error, the union built so far is returned, which may be null.
        /// </summary>
        private Range NegativeJoin(Range range1, Range range2)
        {
            // range1 = includes
            // range2 = excludes

            Range rangeToReturn = null;
            try
            {
                if (range2 != null && range2.Cells.Count > 0)
                {
                    rangeToReturn = null;

                    foreach (Range cell in range1)
                    {
                        // join any cell that doesn't join to the exclusion range
                        if (cell.Application.Intersect(cell, range2) == null)
                        {
                            if (rangeToReturn == null)
                            {
                                rangeToReturn = cell;
                            }
                            else
                            {
                                rangeToReturn = cell.Application.Union(rangeToReturn, cell); // note, this appears to create a copy rather than alter the existing
                            }
                        }
                    }
                }
                else
                {
                    rangeToReturn = range1;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }

            return rangeToReturn;
        }

        private void InitialiseRange()
        {
            if (this.Page == null)
            {
                return;
            }

            // Diffing a new Content(0, 0) against the page content produces deltas for the whole
            // page. These are queued as if pulled, so UpdateSheet writes the full page.
            DeltaContent content = new ixverio.Content(0, 0).CreateDeltas(this.Page.Content);
            if (content != null && !content.Empty)
            {
                OnPagePulled(this.Page, new DeltaContentEventArgs(content));
                SharedRangeManager.Instance.AddToPendingUpdates(this);
            }
        }

        private bool IsEditing()
        {
            // A disabled FileNewDefault command is taken as Excel being in cell-edit mode, when
            // sheet writes and pushes are held back.
            return !iPushPullRibbon.CurrentInstance.ExcelApp.CommandBars.GetEnabledMso("FileNewDefault");
        }
        #endregion

        #region PageReference

        /// <summary>
        /// Registers a new id with this page's proxy, passing the current interval, active flag and
        /// the status callback, and returns the previous id. Callers remove the old id only after
        /// this, so the proxy holds a reference for this share at every point.
        /// </summary>
        private int AddToPullReferences()
        {
            int oldPullID = this.PullId;
            this.PullId = SharedRange.NextPullId;
            PullProxy.FindOrCreateProxy(this.PageName, this.FolderName).AddRef(this.PullId, this._interval, this._active, OnPagePulled);

            return oldPullID;
        }

        private void RemoveFromPullReferences(int pullID)
        {
            // A missing proxy only logs a warning; nothing is removed.
            PullProxy proxy = PullProxy.FindProxy(this.PageName, this.FolderName);
            if (proxy != null)
            {
                proxy.RemoveRef(pullID);
            }
            else
            {
                log.WarnFormat("Proxy not found for existing pull. Page={0}", this.PageName);
            }
        }
        #endregion

        /// <summary>
        /// Update all the cells in the shared range to reflect the current content of the page
        /// </summary>
        internal void ForcePull()
        {
            // Requests the current page and writes any queued deltas, allowing one retry after the
            // range-rebuild error.
            if (ShouldSync() && Page != null)
            {
                Page.PullStatic();
                UpdateSheet(true);
            }
        }
        /// <summary>
        /// The flag is cleared right after ManualAction is called, even if that call pushed nothing
        /// or failed. While updates are paused the flag stays set, so a later ShouldPush retries.
        /// </summary>
        private void InitialFullPush()
        {
            if (this._initialFullPushRequired && !Common.Instance.API.PauseAllUpdates)
            {
                this.ManualAction(OnInitialPushRequestComplete);
                this._initialFullPushRequired = false;
            }
        }

        /// <summary>
        /// Returns true when the share is invalid, whether or not it was removed. Otherwise an
        /// optional pull runs before the push, and false is returned.
        /// </summary>
        public override bool Assess(bool forcePull = false, bool removeFromWorkbook = true)
        {
            if (!IsValid())
            {
                if (removeFromWorkbook)
                {
                    Remove();
                }
                return true;
            }

            if (forcePull)
            {
                ForcePull();
            }
            PushIfChanged();
            return false;
        }

        public override string ManualActionCaption
        {
            get
            {
                return "Push Formats";
            }
        }

        #region Controller - Special Cells
        #region Internal
        /// <summary>
        /// The address is resolved on this share's sheet and clipped to ExcelRange. No overlap or
        /// an empty address clears FormulaRange, and only a changed range marks the workbook
        /// unsaved. A bad address is logged and leaves FormulaRange as it was.
        /// </summary>
        public void SetFormulaRange(string rangeAddress)
        {

            if (ExcelRange == null)
            {
                // return as nothing to do here...
                return;
            }

            try
            {
                if (!string.IsNullOrEmpty(rangeAddress))
                {

                    Range formulaRange = ExcelRange.Application.Intersect(this.ExcelRange, this.ExcelSheet.Range[rangeAddress]);
                    if (formulaRange == null)
                    {
                        this.FormulaRange = null;
                        return;
                    }
                    else if (formulaRange != this.FormulaRange)
                    {
                        this.FormulaRange = formulaRange;
                        MarkUnsaved();
                    }
                }
                else
                {
                    this.FormulaRange = null;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return;
            }
        }
        #endregion

        protected override System.Collections.Generic.Dictionary<string, object> GetSerializationProperties()
        {
            System.Collections.Generic.Dictionary<string, object> properties = base.GetSerializationProperties();

            if (this.FormulaRange != null)
            {
                // Stored as an A1 address; the constructor's pushOnlyRange argument reads it back
                // through SetFormulaRange.
                properties["push_only_range"] = this.FormulaRange.Address[ReferenceStyle: Excel.XlReferenceStyle.xlA1];
            }

            return properties;
        }

        public override string PostManageActionCaption
        {
            get
            {
                return "Define push-only cells";
            }
        }

        public override void PostManageAction()
        {
            // Passes the choice of push-only cells to the manager, which calls back into
            // SetFormulaRange.
            SharedRangeManager.Instance.SelectFormulaCells(this, true);
        }

        #region Internal
        private void ScanForFormulas()
        {
            try
            {
                // Single-cell ranges are skipped because Excel's SpecialCells on one cell searches
                // the sheet's whole used range. When there are no formula cells SpecialCells
                // throws a COMException; that is ignored and FormulaRange stays unset.
                if (this.ExcelRange != null && this.ExcelRange.Count > 1)
                {
                    this.FormulaRange = this.ExcelRange.SpecialCells(Excel.XlCellType.xlCellTypeFormulas, Type.Missing);
                }
            }
            // For a single cell this throws an exception as there are no formula cells - just causns warnings to be logged...
            catch (System.Runtime.InteropServices.COMException)
            {

            }

            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }
        #endregion
        #endregion
    }
}
