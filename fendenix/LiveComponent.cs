/*
 * Defines the common shape of a live component, an object tied to an Excel sheet and a remote page
 * and identified by an id, that can be assessed, validated, removed and saved into its sheet. Each
 * component stores itself as a JSON worksheet custom property keyed by "ipushpull_" plus its id.
 * FromJson reverses this by reflecting on the manager type named in the JSON and handing the
 * properties to that manager's AddFromProperties. The host Excel application is captured once in
 * the static constructor and shared by all instances.
 */
using ixverio;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace fendenix
{
    abstract class LiveComponent
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string _name = "";
        private static Application _hostApplication = null;

        /// <summary>
        /// A null or empty id gets a fresh GUID; components rebuilt from a sheet keep the id read
        /// from their property key.
        /// </summary>
        protected LiveComponent(string id=null)
        {
            if(string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
            }
            Id = id;
        }

        static LiveComponent()
        {
            _hostApplication = iPushPullRibbon.CurrentInstance.ExcelApp;
        }

        public abstract string ExcelType
        {
            get;
        }

        public abstract string IpushPullType
        {
            get;
        }

        public abstract string IpushPullOperation
        {
            get;
        }

        public abstract string ExcelLocation(bool external = true);

        public virtual string Name
        {
            get
            {
               return  _name;
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// PageName and FolderName fall back to an empty string while no page is attached.
        /// </summary>
        internal virtual string PageName
        {
            get
            {
                if(Page == null)
                {
                    return "";
                }
                return Page.Name;
            }
        }

        internal virtual string FolderName
        {
            get
            {
                if (Page == null)
                {
                    return "";
                }
                return Page.Folder.Name;
            }
        }

        public virtual string StatusMessage { get; protected set; }

        public int PageId { get; protected set; }

        public abstract LiveComponentManager Manager { get; }

        public virtual int Interval {
            get;
            set;
        }

        public virtual bool Active
        {
            get;
            set;
        }

        protected string Id { get; private set; }

        internal virtual Worksheet ExcelSheet { get; set; }

        protected Application ExcelApp
        {
            get
            {
                return _hostApplication;
            }
        }

        protected virtual ixverio.Page Page
        {
            get;
            set;
        }

        public virtual int DisplayImageIndex
        {
            get
            {
                return 0;
            }
        }
       
        public abstract void Remove();

        public abstract bool IsValid();

        /// <summary>
        /// AssessAll passes removeFromWorkbook as false and drops from the shared list every
        /// component for which this returns true.
        /// </summary>
        public abstract bool Assess(bool forcePull = false, bool removeFromWorkbook=true);

        public virtual void Select()
        { }

        public virtual string ManualActionCaption
        {
            get
            {
                return "";
            }
        }

        public virtual void ManualAction(Action<iPPStatus, ixverio.Page> callBack = null)
        {

        }

        public virtual string PostManageActionCaption
        { get
            {
                return "";
            }
        }

        public virtual void PostManageAction()
        {

        }

        public abstract bool IsForThisWorkbook(Workbook wb);

        /// <summary>
        /// Linear search by exact name; returns the first match or null.
        /// </summary>
        protected Microsoft.Office.Interop.Excel.CustomProperty FindInCustomProperties(string propertyName, Worksheet ws)
        {
            foreach (Microsoft.Office.Interop.Excel.CustomProperty c in ws.CustomProperties)
            {
                if (c.Name == propertyName)
                {
                    return c;
                }
            }
            return null;
        }

        protected void DeleteFromCustomProperties()
        {
            Microsoft.Office.Interop.Excel.CustomProperty p = FindInCustomProperties(CustomPropertyKey, ExcelSheet);
            if (p != null)
            {
                p.Delete();
            }
        }

        /// <summary>
        /// ReadFromWorkbook strips these ten leading characters to get back the id, so the prefix
        /// and that length must change together.
        /// </summary>
        internal string CustomPropertyKey
        {
            get
            {
                return "ipushpull_" + Id;
            }
        }

        /// <summary>
        /// Marks the owning workbook unsaved so that Excel treats the new property as a change.
        /// </summary>
        protected void AddToCustomProperties()
        {
            ExcelSheet.CustomProperties.Add(CustomPropertyKey, ToJson());
            Workbook wb = ExcelSheet.Parent as Workbook;
            if(wb != null)
            {
                wb.Saved = false;
            }
        }

        /// <summary>
        /// The type entry holds the manager's full type name, which FromJson needs to find the
        /// manager again.
        /// </summary>
        protected virtual Dictionary<string, object> GetSerializationProperties()
        {
            return new Dictionary<string, object>()
            {
                {"type", Manager.GetType().FullName},
                {"excel_location", ExcelLocation(false)},
                {"page_id", PageId },
                {"interval", Interval },
                {"active", Active },
                {"name", Name }
            };
        }

        protected virtual string ToJson()
        {
            return JsonConvert.SerializeObject(GetSerializationProperties());
        }

        /// <summary>
        /// The named type must expose a static Instance property holding a LiveComponentManager;
        /// AddFromProperties then builds and registers the component, while this method returns
        /// null on every path, so the result is reached only through the shared list.
        /// </summary>
        public static LiveComponent FromJson(string id, string json, Worksheet ws)
        {
            Dictionary<string, object> properties = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            object type = null;
            if (properties.TryGetValue("type", out type))
            {
                LiveComponentManager manager = Type.GetType(type as string).GetProperty("Instance").GetValue(null, null) as LiveComponentManager;
                if(manager != null)
                { 
                    manager.AddFromProperties(id, properties, ws);
                }
            }
            return null;
        }

        public virtual void WorksheetDelete(Worksheet ws)
        {
            log.Info("LiveComponent::WorksheetDelete");
            try
            {
                // Only the component whose own sheet is being deleted removes itself; a failure is
                // logged rather than passed back to the caller.
                if (ws == this.ExcelSheet)
                {
                    Remove();
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        /// <summary>
        /// Deleting first keeps a single entry under the key, holding the latest JSON.
        /// </summary>
        public virtual void StoreInSheet()
        {
            DeleteFromCustomProperties();
            AddToCustomProperties();
        }
    }
}
