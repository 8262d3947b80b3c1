/*
 * Drives a browser pane that shows the HTML page bound to the selected script node. A static node
 * is bound by its ID; a dynamic node is bound by its return type names. When nothing matches, a
 * default page is shown. Navigation, action and engine messages change the current node.
 * ManageNodeResultSettings then looks the page up in _webSettings and asks IWebBrowser to load it.
 * A requested page stays pending in _FileObjectApplicant until DocumentCompleted reports the same
 * URI; only then does it become FileObject. The view model also exposes system theme colors and
 * fonts, and it delegates export and power-pack work to a lazily created WebBrowserAdvanceExport.
 */
namespace FenreRix.Parts.ViewModels
{
   using System;
   using System.IO;
   using System.Reflection;
   using System.Windows.Input;
   using System.Windows.Media;
   using Engine;
   using Engine.Shared;
   using Engine.Shell;
   using Microsoft.Win32;
   using UI.Controls.Base;
   using UI.WinForm.Controls;
   using Controls;
   using Properties;
   using ScriptEditor.Shared;
    using Commands;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    internal class WebBrowserCtrlViewModel : ResourcesViewModelBase, IPartControl, ISupportChangeEnable, ISupportAdvancedExport, IPowerPackManagementExtension, IXMLPowerPackDataProvider, ISupportSnapshotDifference
   {
      private DelegateCommand newCommand;

      private ISupportAdvancedExport advanceExportObject;
      private SettingsManager _settings;
      private NodeScriptItem _currentNode;
      /// <summary>
      /// The setter notifies IsShowMenu only when the node really changes.
      /// </summary>
      private NodeScriptItem CurrentNode
      {
         get { return _currentNode; }
         set
         {
            if (value != _currentNode)
            {
               _currentNode = value;
               OnPropertyChanged("IsShowMenu");
            }
         }
      }
      private IWebBrowser _WebBrowser;
      private readonly string ImagesUriStart = @"pack://application:,,,/UI.Parts;component/Images/";
      private WebBrowserSettings _webSettings;
      private IFileObject _fo;
      /// <summary>
      /// Holds a page whose navigation has started but whose load is not yet confirmed by
      /// OnPageLoaded.
      /// </summary>
      private IFileObject _FileObjectApplicant;
      /// <summary>
      /// Holds a copy of a Starting engine message, deferred until a later status decides whether
      /// to apply it.
      /// </summary>
      private EnginePartEventArgs _started;
      /// <summary>
      /// The toolbar text and the Clear state depend on the confirmed page, so a change notifies
      /// them.
      /// </summary>
      private IFileObject FileObject
      {
         get { return _fo; }
         set
         {
            if (value != _fo)
            {
               _fo = value;
               OnPropertyChanged("NewResource");
               OnPropertyChanged("NewImage");
               OnPropertyChanged("CanClear");
            }
         }
      }
      public WebBrowserCtrlViewModel(IWebBrowser webBrowser)
      {
         _WebBrowser = webBrowser;
         _WebBrowser.DocumentCompleted +=new EventHandler<TypedEventArgs<Uri>>(OnPageLoaded);
         _webSettings = WebBrowserSettings.CreateFrom(ProductFolder.UserDataFolder);
         // This is a static system event. Shutdown must remove the handler, or the event keeps
         // this instance alive.
         SystemEvents.UserPreferenceChanged += new UserPreferenceChangedEventHandler(SystemEvents_UserPreferenceChanged);
         SetDesingInformation();
      }

      /// <summary>
      /// Takes the toolbar colors from the WinForms professional renderer, so the WPF toolbar
      /// matches the current system theme.
      /// </summary>
      private void SetDesingInformation()
      {
          var ctm = new ToolStripProfessionalRenderer();
          StartGradient = Color2Color(ctm.ColorTable.ToolStripPanelGradientBegin);
          StopGradient = Color2Color(ctm.ColorTable.ToolStripPanelGradientEnd);
          ButtonBorderColor = Color2Color(ctm.ColorTable.ButtonSelectedBorder);
          ButtonSelectedColor = Color2Color(ctm.ColorTable.ButtonSelectedHighlight);
          ButtonPressedColor = Color2Color(ctm.ColorTable.ButtonPressedHighlight);
      }

      /// <summary>
      /// Copies the four channels unchanged, for example ARGB (255, 10, 20, 30) stays (255, 10, 20,
      /// 30).
      /// </summary>
      private System.Windows.Media.Color Color2Color(System.Drawing.Color from)
      {
          return System.Windows.Media.Color.FromArgb(from.A, from.R, from.G, from.B);
      }
      /// <summary>
      /// Colors are cached and must be recomputed. The font and gray-text properties are read live,
      /// so they only need change notifications.
      /// </summary>
      private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
      {
          SetDesingInformation();
          OnPropertyChanged("StartGradient");
          OnPropertyChanged("StopGradient");
          OnPropertyChanged("ButtonSelectedColor");
          OnPropertyChanged("ButtonBorderColor");
          OnPropertyChanged("ButtonPressedColor");
          OnPropertyChanged("FontFamilyName");
          OnPropertyChanged("FontSize");
          OnPropertyChanged("FontStyle");
          OnPropertyChanged("FontWeight");
          OnPropertyChanged("GrayedTextColor");
      }
      /// <summary>
      /// A pending page is promoted only when the loaded URI matches it; any other load leaves it
      /// pending. Queued settings actions run after every completed document.
      /// </summary>
      private void OnPageLoaded(object sender, TypedEventArgs<Uri> arg)
      {
         if (_FileObjectApplicant != null && IsEqualsUri(_FileObjectApplicant.Uri,arg.Value))
         {
            FileObject = _FileObjectApplicant;
            _FileObjectApplicant = null;
         }
         _webSettings.ExecuteAndClearActions();
      }
      private bool IsEqualsUri(Uri uri1, Uri uri2)
      {
          return 0 == Uri.Compare(uri1, uri2, UriComponents.AbsoluteUri, UriFormat.SafeUnescaped, StringComparison.InvariantCultureIgnoreCase);
      }
       /// <summary>
       /// The empty default handler lets the event be raised without a null check.
       /// </summary>
       public event EventHandler RequestRefreshButtons = (c, d) => { };

      #region properties
      public ICommand ClickNewCommand
      {
         get
         {
            if(newCommand == null)
            {
               // The command is created once and reused. ClickClearCommand below builds a new one
               // on each get.
               newCommand = new DelegateCommand(ClickNew, () => CanNew);
            }
            return this.newCommand;
         }
      }
      public ICommand ClickClearCommand
      {
         get { return new DelegateCommand(ClickClear, () => CanClear); }
      }

      /// <summary>
      /// These IDs are passed to LockdownConfigurator to decide whether the New/Edit and Clear
      /// buttons are visible and enabled.
      /// </summary>
      private static readonly Guid ID_NEW_EDIT_HTMLPAGE = new Guid("A11E9B2A-9A7C-431c-8362-73A1AA6A6C85");
      private static readonly Guid ID_CLEAR_HTMLPAGE = new Guid("269226B8-D530-4018-A7A0-E2814C7EE57E");

      public bool IsShowNewEdit
      {
         get { return LockdownConfigurator.CanBeVisible(ID_NEW_EDIT_HTMLPAGE); }
      }
      public bool IsShowClear
      {
         get { return LockdownConfigurator.CanBeVisible(ID_CLEAR_HTMLPAGE); }
      }
      public bool IsShowMenu
      {
         // The menu is hidden when no node is selected and for the root node.
         get { return CurrentNode != null && (CurrentNode.NodeType != NodeTypeEnum.Root); }
      }
      public bool CanClear
      {
         // Clear needs a confirmed page that is not the default one, compared by reference with
         // what _webSettings returns.
         get { return LockdownConfigurator.CanBeEnabled(ID_CLEAR_HTMLPAGE) && FileObject != null && FileObject != _webSettings.GetDefaultFileObject(); }
      }
      public bool CanNew
      {
         get { return LockdownConfigurator.CanBeEnabled(ID_NEW_EDIT_HTMLPAGE); }
      }
      /// <summary>
      /// Returns without a selected node. The buttons are asked to refresh whether or not a file
      /// was chosen. A chosen file is bound to the current node or type, saved, and navigated to.
      /// </summary>
      private void ClickNew()
      {
         if (CurrentNode == null)
            return;

         var dlg = InstanceContainerSingleton.Instance.Resolve<IFileDialogService>();
         // sets some properties
         dlg.Filter = string.Format("{0} (*.mht;*.htm;*.html;*.xml)|*.mht;*.htm;*.html;*.xml|{1} (*.*)|*.*", Resources.OpenFile_WebPages, Resources.OpenFile_AllFiles);
         dlg.AddExtension = true;
         dlg.CheckPathExists = true;

         string newFileName = dlg.GetFileName();

         RequestRefreshButtons(this, EventArgs.Empty);

         if(!string.IsNullOrEmpty(newFileName))
         {
            var guidorType = GetCurrentNavigationID();
            // A dynamic node without a return type name yields no ID, so nothing is bound.
            if (guidorType == null)
               return;
            _webSettings.AddNewOrEdit(guidorType, newFileName);
            _webSettings.Save();
            IFileObject fo;
            TryNavigate(guidorType, out fo);
         }
      }
      private void ClickClear()
      {
         NavigationID guidOrType = GetCurrentNavigationID();
         Clear(guidOrType);
      }

      /// <summary>
      /// A null ID only refreshes CanClear. Otherwise the binding is removed and saved, and the
      /// page is resolved again for the current node, which may differ from the cleared one. A
      /// vanished binding therefore falls back to the default page.
      /// </summary>
      private void Clear(NavigationID nav)
      {
         if (nav != null)
         {
            _webSettings.Delete(nav);
            _webSettings.Save();
            UpdateNode(GetCurrentNavigationID());
         }

         OnPropertyChanged("CanClear");
      }

      private void UpdateNode(NavigationID id)
      {
         IFileObject fo;
         if(_webSettings.TryGetPageObject(id, out fo))
         {
            NavigateIfNeed(fo);
         }
         else
         {
            NavigateToDefault();
         }
      }

      /// <summary>
      /// If the browser already shows this URI, no load is awaited and the page is confirmed at
      /// once. Otherwise a successful navigation makes it pending. A failed one returns false and
      /// changes nothing.
      /// </summary>
      private bool NavigateIfNeed(IFileObject fo)
      {
         if (!IsEqualsUri(_WebBrowser.Url, fo.Uri))
         {
            if (_WebBrowser.Navigate(fo.Uri))
            {
               _FileObjectApplicant = fo;
               return true;
            }
            return false;
         }
         else
         {
            _FileObjectApplicant = null;
            FileObject = fo;
            return true;
         }
         
      }

      /// <summary>
      /// Dynamic nodes bind by their first return type name, static nodes by their ID. Both carry
      /// the node's power-pack IDs.
      /// </summary>
      private NavigationID GetCurrentNavigationID()
      {
         if (CurrentNode == null)
         {
            return null;
         }
         if (CurrentNode.IsDynamic)
         {
            var type = GetCurrentType();
            if (string.IsNullOrEmpty(type))
            {
               return null;
            }
            return new NavigationID(type, TypeOfBinding.ByType, CurrentNode.PowerPackIDs);
         }
         else
         {
            return new NavigationID(CurrentNode.ID.ToString(), TypeOfBinding.ByGuid, CurrentNode.PowerPackIDs);
         }
      }


      private string GetCurrentType()
      {
         if (CurrentNode != null && CurrentNode.ReturnType != null && !CurrentNode.ReturnType.TypeNames.IsNullOrEmpty())
         {
             return CurrentNode.ReturnType.TypeNames[0];
         }
         return null;
      }
      #endregion

      #region Desing
      public System.Windows.Media.Color StartGradient { get; private set; }
      public System.Windows.Media.Color StopGradient { get; private set; }
      public System.Windows.Media.Color ButtonSelectedColor { get; private set; }
      public System.Windows.Media.Color ButtonBorderColor { get; private set; }
      public System.Windows.Media.Color ButtonPressedColor { get; private set; }
      public System.Windows.Media.Color GrayedTextColor
      {
         get { return System.Windows.SystemColors.GrayTextColor; }
      }
      public string FontFamilyName
      {
         get { return SystemFonts.IconTitleFont.FontFamily.Name; }
      }
      public string FontWeight
      {
         get { return SystemFonts.IconTitleFont.Bold ? "Bold" : "Normal"; }
      }
      public string FontStyle
      {
         get { return SystemFonts.IconTitleFont.Italic ? "Italic" : "Normal"; }
      }
      public float FontSize
      {
         // Converts points to WPF units of 1/96 inch. For example, 9 pt × 96 / 72 = 12.
         get { return SystemFonts.IconTitleFont.Size * 96.0f / 72.0f; }
      }
      #endregion

      /// <summary>
      /// Both methods work on the confirmed page. SetTypes also needs a current node for its
      /// power-pack IDs.
      /// </summary>
      public System.Collections.Generic.IEnumerable<string> GetTypes()
      {
         return _webSettings.GetTypes(FileObject);
      }

      public void SetTypes(System.Collections.Generic.IEnumerable<string> val)
      {
         _webSettings.SetTypes(FileObject, val, CurrentNode.PowerPackIDs);
      }

      bool TryNavigate(NavigationID GuidOrType, out IFileObject fo)
      {
         // Navigation is attempted only when a page is bound. Otherwise the result is false and
         // nothing moves.
         return _webSettings.TryGetPageObject(GuidOrType, out fo) && NavigateIfNeed(fo);
      }

      private void NavigateToDefault()
      {
         // The confirmed page is cleared first, so toolbar state updates before the default page
         // becomes pending or confirmed.
         FileObject = null;
         NavigateIfNeed(_webSettings.GetDefaultFileObject());
      }

      #region IPartControl

      void IPartControl.Initialize(SettingsManager settings)
      {
         _settings = settings;
         // The settings must reach _webSettings before the first lookup of the default page.
         _webSettings.Initialize(settings);
         NavigateToDefault();
         EnablePartChanged(this, new TypedEventArgs<bool>(true));
      }

      void IPartControl.Shutdown()
      {
         SystemEvents.UserPreferenceChanged -= new UserPreferenceChangedEventHandler(SystemEvents_UserPreferenceChanged);
      }

      /// <summary>
      /// Messages are dispatched by sender ID, and other senders are ignored. A shell message that
      /// is not an EnginePartEventArgs becomes null and is skipped.
      /// </summary>
      void IPartControl.ProcessMessage(IHostPart sender, HostPartEventArgs e)
      {
         if (sender == null)
         {
            throw new ArgumentNullException();
         }

         if (sender.ID == SettingsManager.ID_SHELLPART)
         {
            ProcessEngineMessage(sender, e as EnginePartEventArgs);
         }
         else if (sender.ID == SettingsManager.ID_NAVIGATIONPART)
         {
            ProcessNavigationMessage(e);
         }
         else if (sender.ID == SettingsManager.ID_ACTIONPART)
         {
            ProcessActionMessage(e);
         }
      }

      private void ProcessActionMessage(HostPartEventArgs e)
      {
         if (e == null)
         {
            throw new ArgumentNullException();
         }
         if (e.Data != null && e.Data.ContainsKey("RemovingObject_32E20DD9-F7B1-4239-A440-2B6D5CBF8591"))
         {
            IItem removingItem = e.GetData<IItem>("RemovingObject_32E20DD9-F7B1-4239-A440-2B6D5CBF8591");
            // The removed item's ID is cleared without power-pack IDs.
            NavigationID navID = new NavigationID(removingItem.ID.ToString(), TypeOfBinding.ByGuid, null);
            Clear(navID);
         }
      }

      private void ProcessNavigationMessage(HostPartEventArgs e)
      {
         if (e == null)
         {
            throw new ArgumentNullException();
         }
         // A removal is handled on its own and ends processing, so no node change happens in the
         // same message.
         if (e.Data != null && e.Data.ContainsKey("RemovingObject_32E20DD9-F7B1-4239-A440-2B6D5CBF8591"))
         {
            IItem removingItem = e.GetData<IItem>("RemovingObject_32E20DD9-F7B1-4239-A440-2B6D5CBF8591");
            NavigationID navID = new NavigationID(removingItem.ID.ToString(), TypeOfBinding.ByGuid, null);
            Clear(navID);
            return;
         }
         if (e.Data == null)
         {
            ChangeCurrentNode(null);
         }
         else
         {
            var selectedNodes = e.GetData<List<NodeScriptItem>>("link_e0537d16-d120-40aa-874b-6c4b7d290315");
            // With several selected nodes, the last one is used; for example, selecting three uses
            // the third. If the list is missing or empty, the single current-node entry is read
            // instead.
            var newNode = selectedNodes.IsNullOrEmpty() ?
                  e.GetData<NodeScriptItem>("CurrentNodeId_219811F9-60DC-4160-80B3-E4BBF54640FF") :
                  selectedNodes[selectedNodes.Count - 1];
            ChangeCurrentNode(newNode);
         }
         ManageNodeResultSettings();
      }

      /// <summary>
      /// The old node is unhooked first, so only the current node's changes reach the handler.
      /// Clearing the pending page keeps a late load for the previous node from being promoted.
      /// </summary>
      private void ChangeCurrentNode(NodeScriptItem newNode)
      {
         if (CurrentNode != null)
         {
            CurrentNode.PropertyChanged -= currentNode_PropertyChanged;
         }
         CurrentNode = newNode;
         FileObject = null;
         _FileObjectApplicant = null;
         if (CurrentNode == null)
            return;
         CurrentNode.PropertyChanged += currentNode_PropertyChanged;
      }

      private void currentNode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
      {
         if (CurrentNode == null)
            return;
         // Only a return-type change can alter which page applies.
         if (e.PropertyName != "ReturnType")
            return;
         ManageNodeResultSettings();
      }

      /// <summary>
      /// Static nodes look up their page by ID. Dynamic nodes try each declared type. If nothing is
      /// pending or confirmed afterward, the default page is loaded. With no node it returns early,
      /// before EnablePartChanged is raised.
      /// </summary>
      private void ManageNodeResultSettings()
      {
         FileObject = null;
         if (CurrentNode == null)
            return;
         if (!CurrentNode.IsDynamic)
         {
            IFileObject fo;
            TryNavigate(new NavigationID(_currentNode.ID.ToString(), TypeOfBinding.ByGuid, _currentNode.PowerPackIDs), out fo);
         }
         else
         {
            if (CurrentNode.ReturnType != null)
            {
               TryNavigateByTypes(_currentNode.ReturnType.TypeNames);
            }
         }
         if (_FileObjectApplicant == null && FileObject == null)
         {
            NavigateToDefault();
         }

         EnablePartChanged(this, new TypedEventArgs<bool>(true));
      }

      /// <summary>
      /// Replays a deferred Starting message once, then drops it.
      /// </summary>
      private void ProceedStartedIfNeed()
      {
         if (_started != null)
         {
            ProcessEngineMessageBase(_started);
            _started = null;
         }
      }
      private void SetStarted(EnginePartEventArgs ea)
      {
         // The copy includes the result only when there is one.
         _started = ea.Result != null ?
             new EnginePartEventArgs(ea.Status, ea.Data, ea.Result) :
             new EnginePartEventArgs(ea.Status, ea.Data);
      }
      private void ResetStarted()
      {
         _started = null;
      }
      private void ProcessEngineMessage(IHostPart sender, EnginePartEventArgs ea)
      {
         using (Logger.StaticLastCreatedLogger.LogScope())
         {
            if (ea != null)
            {
               // Starting is held back. Run and most other statuses first replay it. ClosedQuietly
               // discards it unapplied. ClearItems is ignored, and any other status throws.
               switch (ea.Status)
               {
                  case EngineStatusEnum.ClearItems:
                     break;
                  case EngineStatusEnum.Starting:
                     SetStarted(ea);
                     break;
                  case EngineStatusEnum.Run:
                     {
                        // The deferred message is replayed first, so Run's own node selection is
                        // the one that remains.
                        ProceedStartedIfNeed();
                        ProcessEngineMessageBase(ea);
                        // Run assumes a result whose first column carries the objects, and a
                        // selected node.
                        IList<MonadObject> outputObjects = (IList<MonadObject>)ea.Result.Columns[0].ExtendedProperties[MonadShell.MonadObjectsKey];
                        // When the node's declared types have no page (the default is shown or
                        // pending), the type of the first actual output object, if any, is tried.
                        IFileObject declaredPage = _FileObjectApplicant ?? FileObject;
                        if ((declaredPage == null || declaredPage == _webSettings.GetDefaultFileObject()) && CurrentNode.IsDynamic && outputObjects.Count > 0)
                        {
                           TryNavigateByTypes(outputObjects[0].ObjectType);
                        }
                     }
                     break;
                  case EngineStatusEnum.Connecting:
                  case EngineStatusEnum.Connect:
                  case EngineStatusEnum.RunWithIntermediateResults:
                  case EngineStatusEnum.ClosedWithErrors:
                  case EngineStatusEnum.BreakIsRequested:
                     ProceedStartedIfNeed();
                     break;
                  case EngineStatusEnum.ClosedQuietly:
                     ResetStarted();
                     break;
                  default:
                     throw new ArgumentOutOfRangeException();
               }
            }
         }
      }

      private void ProcessEngineMessageBase(EnginePartEventArgs ea)
      {
         // Expects the data to hold the selected-node list under this key. The last node becomes
         // current, and an empty list clears it.
         var selectedNodes = (List<NodeScriptItem>)ea.Data["link_e0537d16-d120-40aa-874b-6c4b7d290315"];
         if (selectedNodes.Count == 0)
         {
            ChangeCurrentNode(null);
         }
         else
         {
            ChangeCurrentNode(selectedNodes[selectedNodes.Count - 1]);
         }
         ManageNodeResultSettings();
      }

      /// <summary>
      /// Types are tried in order, stopping at the first bound one. For types [A, B] with only B
      /// bound, B's page loads.
      /// </summary>
      private void TryNavigateByTypes(IEnumerable<string> typeNames)
      {
         IFileObject fo;
         foreach (string typeName in typeNames)
         {
            if (TryNavigate(new NavigationID(typeName, TypeOfBinding.ByType, _currentNode.PowerPackIDs), out fo))
            {
                break;
            }
         }
      }

      Guid IIDItem.ID
      {
         get { return SettingsManager.ID_WEBBROWSER_PART; }
         // The part ID is fixed; setting it throws.
         set { throw new NotSupportedException(); }
      }

      string IPartControl.SystemName
      {
         get { return "WebBrowser"; }
      }

      #endregion

      public override void UpdateStringResources()
      {
         base.UpdateStringResources();
         _webSettings.UpdateStringResources();
         // Reloads the page after a language change.
         _WebBrowser.Refresh();
      }

      #region localized resources
      [StringResource]
      public string Name
      {
         get { return Resources.MenuItem_DetailsPageTab; }
      }

      [StringResource]
      public string NewResource
      {
          // Shows Edit whenever any page, the default included, is confirmed; otherwise it shows
          // New.
          get { return FileObject != null ? Resources.ToolbarBtn_EditDetailsPage : Resources.ToolbarBtn_NewDetailsPage; }
      }

      public Uri NewImage
      {
         get
         {
            return new Uri(ImagesUriStart + "New.png", UriKind.Absolute);
         }
      }

      [StringResource]
      public string ClearResource
      {
         get { return Resources.ToolbarBtn_ResetDetailsPage; }
      }

      public Uri ClearImage
      {
         get { return new Uri(ImagesUriStart + "Delete.png", UriKind.Absolute); }
      }
      #endregion

      public event EventHandler<TypedEventArgs<bool>> EnablePartChanged = (c, d) => { };

      /// <summary>
      /// The export helper is built once and then re-initialized for each power pack. The export
      /// members below use it, so this method must run before them.
      /// </summary>
      public void Initialize(Guid PowerPackID)
      {
          if (null == advanceExportObject)
          {
              advanceExportObject = new WebBrowserAdvanceExport(_webSettings, ((IIDItem)this).ID);
          }
          advanceExportObject.Initialize(PowerPackID);
      }

      public ITreeNode GetRootNodeByType(string Type)
      {
          return advanceExportObject.GetRootNodeByType(Type);
      }

      public ITreeNode GetRootNodeByNode(Guid ItemID)
      {
          return advanceExportObject.GetRootNodeByNode(ItemID);
      }

      public IEnumerable<string> GetAllUsedTypes()
      {
          return advanceExportObject.GetAllUsedTypes();
      }

      public void BeginEdit()
      {
          advanceExportObject.BeginEdit();
      }

      public void EndEdit(bool bCancel)
      {
          advanceExportObject.EndEdit(bCancel);
      }
      public void CommitChanges(Guid ppID)
      {
          advanceExportObject.CommitChanges(ppID);
      }

      XElement IXMLPowerPackDataProvider.GetDataForPowerPack(Guid PowerpackID)
      {
          // Initializing first lets power-pack export and import work without a prior call.
          Initialize(PowerpackID);
         return ((IXMLPowerPackDataProvider)advanceExportObject).GetDataForPowerPack(PowerpackID);
      }

      void IXMLPowerPackDataProvider.LoadDataFromPowerPack(XElement xeValue, Guid PowerPackID)
      {
          Initialize(PowerPackID);
          ((IXMLPowerPackDataProvider)advanceExportObject).LoadDataFromPowerPack(xeValue, PowerPackID);
      }

      void IPowerPackManagementExtension.RemovePowerPack(Guid ppID)
      {
          _webSettings.RemovePowerPack(ppID);
      }

      XElement ISupportSnapshotDifference.GetDifferenceReport(SettingsManager sm1, SettingsManager sm2)
      {
          // Each side's settings are loaded from the directory of that manager's user path,
          // independently of this instance's settings.
          return WebBrowserSettings.GetDifference(sm1, 
              WebBrowserSettings.CreateFrom(Path.GetDirectoryName(sm1.UserPath)),
              sm2,
              WebBrowserSettings.CreateFrom(Path.GetDirectoryName(sm2.UserPath)));
      }
   }
}
