/*
 * A start-page tile for one marketplace demo or tutorial. PackageId names the package, and
 * IsTutorial decides whether TutorialManager or DemoManager resolves it. The tile owns a label
 * background, left (primary), right (marketplace) and trash buttons, and a progress bar; the CSS
 * properties forward styles and enable flags to these children. A left click runs MainAction,
 * either purchase/download or launch; the right button opens the marketplace page; trash
 * uninstalls. Download callbacks drive the progress bar and then SetState, which maps
 * eTutorialState to style names and tooltip text, while mouse events switch between BaseStyle's
 * _normal and _hover styles. Callbacks that reach a destroyed tile are passed on to the tile
 * registered for the same package.
 */
#region Using Statements

using System;
using System.Xml;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.IDE;
using SolbeTec.IDE.ActionManager;
using SolbeTec.IDE.FileManager;
using SolbeTec.Plugins.CorePlugins.StartPage.Misc;
using SolbeTec.User;
using SolbeTec.User.Marketplace;

using SmartAssembly.Attributes;

#endregion

namespace SolbeTec.Plugins.CorePlugins.StartPage.Gadgets
{
    [DoNotObfuscateType]
    public class StartPageDemoButton : Button
    {
        #region Attributes

        /// <summary>
        /// Static and shared by every instance, so at most one offline or server-unavailable
        /// warning is open at a time. Each new warning closes the previous one, and the dialog's
        /// OnDestroyed handler clears this field.
        /// </summary>
        static MessageDialog m_offlineDialog;

        public string PackageId { get; set; }
        public bool   IsTutorial { get; set; }

        /// <summary>
        /// Resolved from TutorialManager on every read rather than cached. It is null for demo
        /// tiles or when the package id is not found. Demo below mirrors this, so at most one of
        /// the two is non-null.
        /// </summary>
        public TutorialAssetItem Tutorial
        {
            get 
            {
                if (!IsTutorial) return null;
                return StartPageModule.TutorialManager.FindItem(PackageId); 
            }
        }

        public DemoAssetItem Demo
        {
            get
            {
                if (IsTutorial) return null;
                return StartPageModule.DemoManager.FindItem(PackageId);
            }
        }

        /// <summary>
        /// Assigning a tooltip fills its status label for the current state at once, using the
        /// wording for a primary button that is not hovered.
        /// </summary>
        public DemoToolTip CurrentToolTip
        {
            get { return m_currentToolTip; }
            set
            {
                m_currentToolTip = value;

                if(value != null)
                {
                    UpdateToolTipStatusLabel(false);
                }
            }
        }

        ProgressBar   m_progressBar;
        Button        m_leftButton;
        Button        m_rightButton;
        Button        m_trashButton;
        GUIBase       m_labelbackground;

        DemoToolTip   m_currentToolTip;

        /// <summary>
        /// The last applied eTutorialState stored as an int. The value -1 means none yet, so the
        /// first SetState call is never skipped by its equality check.
        /// </summary>
        int           m_state;
        /// <summary>
        /// True from mouse enter until OnMouseMoveEvent finds the pointer outside. It stops
        /// OnMouseEnter from subscribing the move handler twice.
        /// </summary>
        bool          m_mouseInGadget;

        #endregion

        #region Properties

        /// <summary>
        /// The prefix that SetState and the mouse handlers extend with _normal or _hover.
        /// </summary>
        [CSS("base_style", "The base stylename", eCSSMode.PostLoad)]
        public string BaseStyle { get; set; }

        [CSS("background_style", "The background gadget stylename", eCSSMode.PostLoad)]
        public string BackgroundStyle
        {
            get { return m_labelbackground.StyleName; }
            set { m_labelbackground.StyleName = value; }
        }

        [CSS("label_style", "The label stylename", eCSSMode.PostLoad)]
        public string LabelStyle
        {
            // Both accessors create the label on demand, so a label_style value never meets a null
            // label.
            get { if(m_label == null) CreateLabel(); return m_label.StyleName; }
            set { if(m_label == null) CreateLabel(); m_label.StyleName = value; }
        }

        [CSS("button_left_style", "The left button stylename", eCSSMode.PostLoad)]
        public string LButtonStyle
        {
            get { return m_leftButton.StyleName; }
            set { m_leftButton.StyleName = value; }
        }

        [CSS("button_right_style", "The right button stylename", eCSSMode.PostLoad)]
        public string RButtonStyle
        {
            get { return m_rightButton.StyleName; }
            set { m_rightButton.StyleName = value; }
        }

        [CSS("button_trash_style", "The trash button stylename", eCSSMode.PostLoad)]
        public string TrashButtonStyle
        {
            get { return m_trashButton.StyleName; }
            set { m_trashButton.StyleName = value; }
        }

        [CSS("progress_bar_style", "The progress bar button stylename", eCSSMode.PostLoad)]
        public string ProgressBarStyle
        {
            get { return m_progressBar.StyleName; }
            set { m_progressBar.StyleName = value; }
        }

        [CSS("progress_bar_enabled", "", eCSSMode.PostLoad)]
        public bool EnableProgressBar
        {
            get { return !m_progressBar.RequestDisabled; }
            set { m_progressBar.RequestDisabled = !value; }
        }

        [CSS("button_left_enabled", "", eCSSMode.PostLoad)]
        public bool EnableLButton
        {
            get { return !m_leftButton.RequestDisabled; }
            set { m_leftButton.RequestDisabled = !value; }
        }

        [CSS("button_right_enabled", "", eCSSMode.PostLoad)]
        public bool EnableRButton
        {
            get { return !m_rightButton.RequestDisabled; }
            set { m_rightButton.RequestDisabled = !value; }
        }

        [CSS("button_trash_enabled", "", eCSSMode.PostLoad)]
        public bool EnableTrashButton
        {
            get { return !m_trashButton.RequestDisabled; }
            set { m_trashButton.RequestDisabled = !value; }
        }

        [CSS("label_enabled", "", eCSSMode.PostLoad)]
        public bool EnableLabel
        {
            // Unlike LabelStyle, this does not create a label. Without one it reads false and
            // ignores writes, which is why the constructor creates the label.
            get { return m_label != null && !m_label.RequestDisabled; }
            set { if(m_label == null) return; m_label.RequestDisabled = !value; }
        }

        [CSS("background_enabled", "", eCSSMode.PostLoad)]
        public bool EnableBackground
        {
            get { return !m_labelbackground.RequestDisabled; }
            set { m_labelbackground.RequestDisabled = !value; }
        }

        /// <summary>
        /// PrimaryButtonClick handles "dl" and "play"; any other value, including null, falls to
        /// its default branch.
        /// </summary>
        [CSS("main_action", "Main action to execute on primary button click", eCSSMode.PostLoad)]
        public string MainAction { get; set; }

        #endregion 

        #region Constructor

        public StartPageDemoButton()
        {
            // Each child starts with a base style that the CSS style properties may replace later.
            m_progressBar = new StartPageProgressBar() { StyleName = "sp_demo_progressbar_base" };
            m_leftButton = new PointerButton()  { StyleName = "sp_demo_button_left_right_base" };
            m_rightButton = new PointerButton() { StyleName = "sp_demo_button_left_right_base" };
            m_trashButton = new PointerButton() { StyleName = "sp_demo_button_trash_button_base" };
            m_labelbackground = new GUIBase();

            m_state = -1;

            // BaseStyle is still null at this point, so the second assignment sets the style name
            // "_normal".
            StyleName = "sp_demo_button";
            StyleName = BaseStyle + "_normal";

            // The background ignores the mouse and draws its own content through OnRender.
            m_labelbackground.HandleMouseEvents = false;
            m_labelbackground.OnRender += m_labelbackground.RenderContent;

            AddChildGadget(m_labelbackground, -1);
            AddChildGadget(m_leftButton, -1);
            AddChildGadget(m_rightButton, -1);
            AddChildGadget(m_trashButton, -1);
            AddChildGadget(m_progressBar, -1);

            m_leftButton.OnButtonClick += PrimaryButtonClick;
            // Hovering the primary button shows the action it would take (Download or Open), and
            // leaving restores the plain state text.
            m_leftButton.OnEnter += (a, b, c) => { UpdateToolTipStatusLabel(true); };
            m_leftButton.OnLeave += (a, b, c) => { UpdateToolTipStatusLabel(false); };

            m_rightButton.OnButtonClick += ViewOnMarketplace;
            // The marketplace and trash buttons show fixed text on hover, whatever the state.
            m_rightButton.OnEnter += (a, b, c) =>
            {
                if(CurrentToolTip != null)
                    CurrentToolTip.StatusLabel = "StartPage_Web_ViewOnMarketplace";
            };
            m_rightButton.OnLeave += (a, b, c) => { UpdateToolTipStatusLabel(false); };

            m_trashButton.OnButtonClick += RemoveDemoOrTutorial;

            m_trashButton.OnEnter += (a, b, c) =>
            {
                if(CurrentToolTip != null)
                    CurrentToolTip.StatusLabel = "StartPage_Web_Remove";
            };
            m_trashButton.OnLeave += (a, b, c) => { UpdateToolTipStatusLabel(false); };

            // Created here so that EnableLabel, whose setter does nothing without a label, works
            // when CSS applies it.
            if(m_label == null)
                CreateLabel();

            SetCustomTooltip(typeof(DemoToolTip));
            // Only entry is handled by an event; leaving is detected by checking the pointer in
            // OnMouseMoveEvent.
            OnEnter += OnMouseEnter;
        }

        #endregion

        #region Methods

        // Click the main button
        void PrimaryButtonClick()
        {
            // Tutorial is checked before Demo. If neither resolves, the "dl" case does nothing.
            switch(MainAction)
            {
                // Download
                case "dl":
                {
                    if(Tutorial != null)
                    {
                        InstallTutorial();
                    }
                    else if(Demo != null)
                    {
                        DownloadDemo();
                    }
                }
                break;

                // Launch
                case "play":
                {
                    LaunchDemoOrTutorial();
                }
                break;

                default:
                {
                    // An unrecognised action stops in the debugger and is logged, and nothing
                    // runs.
                    YYDebug.BreakDebugger();
                    Log.WriteLine(eLog.Default, "Unknown primary button action '{0}'", MainAction);
                }
                break;
            }
        }

        // Mouse enter forwarder
        void OnMouseEnter(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // If the pointer is already inside, returning here keeps OnMouseMoveEvent from being
            // subscribed a second time.
            if(m_mouseInGadget) return;
            OnMouseMove += OnMouseMoveEvent;

            // This follows the constructor's two-step pattern: a fixed style name first, then the
            // BaseStyle hover variant.
            StyleName = "sp_demo_button_mouse_enter";
            StyleName = BaseStyle + "_hover";

            m_mouseInGadget = true;
        }

        // Mouse move forwarder
        void OnMouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Check whether the mouse is still over the gadget
            if(WindowManager.MouseIsOverGadget(this, WindowManager.MouseX, WindowManager.MouseY))
            {
                return;
            }

            // The pointer has left, so the move handler unsubscribes itself, pairing with the +=
            // in OnMouseEnter, and the tile returns to _normal.
            OnMouseMove.RemoveThis();
            m_mouseInGadget = false;

            StyleName = "sp_demo_button_mouse_leave";
            StyleName = BaseStyle + "_normal";
        }

        // Set the state
        public void SetState(eTutorialState _state)
        {
            // A call with an unchanged state returns at once and does not restyle the tile.
            if(m_state == (int)_state) return;

            m_state = (int)_state;

            // Don't modify mouse enter / leave states
            if(this.StyleName != "sp_demo_button_normal")
            {
                // Any style other than the exact name sp_demo_button_normal is first reset through
                // these two names before the state style is applied.
                StyleName = "sp_demo_button";
                StyleName = "sp_demo_button_normal";
            }

            // Each listed state applies its own style name; any other value goes straight to the
            // BaseStyle step.
            switch(_state)
            {
                // Owned
                case eTutorialState.Owned:
                    base.StyleName = "sp_demo_button_owned";
                    break;

                // Installed
                case eTutorialState.Installed:
                    base.StyleName = "sp_demo_button_installed";
                    break;

                // Downloading
                case eTutorialState.Downloading:
                    base.StyleName = "sp_demo_button_downloading";
                    break;

                // In progress
                case eTutorialState.InProgress:
                    base.StyleName = "sp_demo_button_inprogress";
                    break;

                // Completed
                case eTutorialState.Completed:
                    base.StyleName = "sp_demo_button_completed";
                    break;

                // Not owned
                case eTutorialState.NotOwned:
                    base.StyleName = "sp_demo_button_notowned";
                    break;
            }

            // Every call ends here, so the final style is BaseStyle plus _normal, or _hover while
            // the pointer is inside. For example, a BaseStyle of sp_tile with the mouse over the
            // tile gives sp_tile_hover.
            base.StyleName = BaseStyle + "_normal";

            if(m_mouseInGadget)
            {
                base.StyleName = BaseStyle + "_hover";
            }

            
            // Refreshes the tooltip with the non-hover wording for the new state.
            UpdateToolTipStatusLabel(false);
        }

        // Update the label
        void UpdateToolTipStatusLabel(bool _leftButton)
        {
            // Before any SetState call, m_state is -1, which the unchecked byte cast below turns
            // into 255.
            if(CurrentToolTip == null) return;

            switch((eTutorialState)(byte)m_state)
            {
                // Owned
                case eTutorialState.Owned:

                    // With _leftButton true, Owned and NotOwned show Download, while Installed,
                    // InProgress and Completed show Open. Otherwise the state's own text is shown.
                    if(_leftButton)
                    {
                        CurrentToolTip.StatusLabel = "StartPage_Web_Download";
                    }
                    else
                    {
                        CurrentToolTip.StatusLabel = "StartPage_Web_Owned";
                    }
                    break;

                // Installed
                case eTutorialState.Installed:
                    if(_leftButton)
                    {
                        CurrentToolTip.StatusLabel = "StartPage_Web_Open";
                    }
                    else
                    {
                        CurrentToolTip.StatusLabel = "StartPage_Web_Installed";
                    }
                    break;

                // Downloading
                case eTutorialState.Downloading:
                    // Downloading shows the same text whether or not the primary button is
                    // hovered.
                    CurrentToolTip.StatusLabel = "StartPage_Web_Downloading";
                    break;

                // In progress
                case eTutorialState.InProgress:
                    if(_leftButton)
                    {
                        CurrentToolTip.StatusLabel = "StartPage_Web_Open";
                    }
                    else
                    {
                        CurrentToolTip.StatusLabel = "StartPage_Web_InProgress";
                    }
                    break;

                // Completed
                case eTutorialState.Completed:
                    if(_leftButton)
                    {
                        CurrentToolTip.StatusLabel = "StartPage_Web_Open";
                    }
                    else
                    {
                        CurrentToolTip.StatusLabel = "StartPage_Web_Completed";
                    }
                    break;

                // Not owned
                case eTutorialState.NotOwned:
                    if(_leftButton)
                    {
                        CurrentToolTip.StatusLabel = "StartPage_Web_Download";
                    }
                    else
                    {
                        CurrentToolTip.StatusLabel = "StartPage_Web_Available";
                    }
                    break;
            }
        }

        // View the demo or tutorial on the marketplace
        void ViewOnMarketplace()
        {
            string asseturl;

            // Uses the tutorial's page when a tutorial resolves, and otherwise the demo's page.
            if(Tutorial != null)
            {
                asseturl = Tutorial.AssetPageUrl;
            }
            else
            {
                // Demo
                asseturl = Demo.AssetPageUrl;
            }

            // The page URL gets a query string with t=zeus and s set to the user's session token,
            // and is then handed to the open_marketplace command.
            string finalString = string.Format("{0}?t=zeus&s={1}", asseturl ,CurrentUser.SessionToken);

            Command.execute("open_marketplace", finalString);
        }

        // Remove the demo or tutorial
        void RemoveDemoOrTutorial()
        {
            if(Tutorial != null)
            {
                // Uninstalls whichever package resolves; UpdateState then restyles the tile from
                // the manager's new DisplayState.
                StartPageModule.TutorialManager.UninstallTutorial(Tutorial.PackageId);
            }
            else if(Demo != null)
            {
                StartPageModule.DemoManager.UninstallDemo(Demo.PackageId);
            }

            UpdateState();
        }

        // Install the tutorial
        internal void InstallTutorial()
        {
            // No tutorial
            if(Tutorial == null) return;

            // Already installing
            if(Tutorial.Installing)
                return;

            // Offline
            if(CurrentUser.Offline)
            {
                // Closing any open warning first keeps the single shared dialog. The OnDestroyed
                // handler below resets the static field when the dialog goes away.
                if(m_offlineDialog != null)
                {
                    m_offlineDialog.Close(eWindowCloseReason.ForcedClose);
                }

                m_offlineDialog = MessageDialog.ShowWarning("Dialog_Error", "UserOffline_NeedsInternet");
                m_offlineDialog.OnDestroyed += (a) => { m_offlineDialog = null; };
                return;
            }

            // This check runs after the offline test, so an offline user sees the offline warning
            // rather than the server one.
            if(!HttpUtil.IsMarketplaceServerAvailable)
            {
                if(m_offlineDialog != null)
                {
                    m_offlineDialog.Close(eWindowCloseReason.ForcedClose);
                }

                m_offlineDialog = MessageDialog.ShowWarning("Dialog_Error", "Marketplace_TryAgainLater");
                m_offlineDialog.OnDestroyed += (a) => { m_offlineDialog = null; };
                return;
            }

            // Reset the bar
            m_progressBar.ProgressValue = 0.0f;

            // Purchase the item
            if(Tutorial.Status == ePackageState.NotPurchased)
            {
                // An unpurchased tutorial is bought and installed in one call; otherwise it is
                // only downloaded and installed. Both calls report through UpdateDownloadProgress
                // and DownloadComplete.
                StartPageModule.TutorialManager.PurchaseAndInstallItem(Tutorial.PackageId, Tutorial.Version, UpdateDownloadProgress, DownloadComplete);
            }
            else
            {
                StartPageModule.TutorialManager.DownloadAndInstallTutorial(Tutorial.PackageId, Tutorial.Version, UpdateDownloadProgress, DownloadComplete);
            }

            // Restyles right away from whatever DisplayState the manager reports once the request
            // has started.
            UpdateState();
        }

        // Download the demo
        internal void DownloadDemo()
        {
            // No demo
            if(Demo == null) return;

            // Already installing
            if(Demo.Installing)
                return;

            // Offline
            if(CurrentUser.Offline)
            {
                // Uses the same guard order and the same shared warning dialog as InstallTutorial.
                if(m_offlineDialog != null)
                {
                    m_offlineDialog.Close(eWindowCloseReason.ForcedClose);
                }

                m_offlineDialog = MessageDialog.ShowWarning("Dialog_Error", "UserOffline_NeedsInternet");
                m_offlineDialog.OnDestroyed += (a) => { m_offlineDialog = null; };
                return;
            }

            if(!HttpUtil.IsMarketplaceServerAvailable)
            {
                if(m_offlineDialog != null)
                {
                    m_offlineDialog.Close(eWindowCloseReason.ForcedClose);
                }

                m_offlineDialog = MessageDialog.ShowWarning("Dialog_Error", "Marketplace_TryAgainLater");
                m_offlineDialog.OnDestroyed += (a) => { m_offlineDialog = null; };
                return;
            }

            // Reset the bar
            m_progressBar.ProgressValue = 0.0f;

            // Purchase the item
            if(Demo.Status == ePackageState.NotPurchased)
            {
                // Demos with the NotPurchased status are bought and downloaded together; others
                // are only downloaded. Both use the same progress and completion callbacks.
                StartPageModule.DemoManager.PurchaseAndDownloadItem(Demo.PackageId, Demo.Version, UpdateDownloadProgress, DownloadComplete);
            }
            else
            {
                StartPageModule.DemoManager.DownloadDemo(Demo.PackageId, Demo.Version, UpdateDownloadProgress, DownloadComplete);
            }

            UpdateState();
        }

        // Tutorial progress was updated
        void UpdateDownloadProgress(float _progress)
        {
            // The tile may be destroyed while a download runs. In that case the callback goes to
            // whichever tile StartPageModule.DemoButtonLookup holds for the same package id.
            if(Destroyed)
            {
                StartPageDemoButton client;

                string key = Tutorial == null ? Demo.PackageId : Tutorial.PackageId;

                if(StartPageModule.DemoButtonLookup.TryGetValue(key, out client))
                {
                    // Stops when the lookup returns this destroyed tile itself, which would
                    // otherwise call itself again without end.
                    if(client == this) return;
                    client.UpdateDownloadProgress(_progress);
                }
            }
            else
            {
                // Progress is a fraction, so StartPageProgressBar turns 0.4 into a bar width of
                // 40%.
                m_progressBar.ProgressValue = _progress;
            }
        }

        // Tutorial download completed
        void DownloadComplete(bool _success)
        {
            // Forwarded to the live tile in the same way as UpdateDownloadProgress. On a live tile
            // it refreshes the look through UpdateState.
            if(Destroyed)
            {
                StartPageDemoButton client;

                string key = Tutorial == null ? Demo.PackageId : Tutorial.PackageId;

                if(StartPageModule.DemoButtonLookup.TryGetValue(key, out client))
                {
                    if(client == this) return;
                    client.DownloadComplete(_success);
                }
            }
            else
            {
                UpdateState();
            }
        }

        // Update the internal state
        void UpdateState()
        {
            // Update state
            if(Tutorial != null)
            {
                // Leaves the state unchanged when neither package resolves.
                SetState(Tutorial.DisplayState);
            }
            // Update state
            else if(Demo != null)
            {
                SetState(Demo.DisplayState);
            }
        }

        // Launch the demo or tutorial
        void LaunchDemoOrTutorial()
        {
            // Launch the tutorial
            if(Tutorial != null)
            {
                // Tutorials start through the launch_tutorial command, and demos start through
                // DemoManager.
                Command.execute("launch_tutorial", Tutorial.PackageId, false);
            }
            // Launch the demo
            else if(Demo != null)
            {
                StartPageModule.DemoManager.LaunchDemo(Demo.PackageId);
            }
        }

        #endregion

        #region Saving

        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            // Writes only the button attributes rather than calling base.Save.
            return SaveButtonAttributes(_parentNode, _parentDocument);
        }

        public override void Destroy()
        {
            // The warning dialog is static, so destroying any tile closes it, even one that
            // another tile opened.
            base.Destroy();

            if(m_offlineDialog != null)
            {
                m_offlineDialog.Close(eWindowCloseReason.ForcedClose);
                m_offlineDialog = null;
            }
        }

        #endregion
    }



    /// <summary>
    /// A progress bar whose bar element width tracks ProgressValue as a percentage, with the frame
    /// placed before the bar among its children.
    /// </summary>
    [DoNotObfuscateType]
    public class StartPageProgressBar : ProgressBar
    {
        public override float ProgressValue
        {
            get
            {
                return base.ProgressValue;
            }

            set
            {
                // The value is stored through the base first and then read back, so the width
                // follows whatever the base kept; for example, 0.25 gives 25%.
                base.ProgressValue = value;
                m_barElement.Width = new GUIAlignmentInput(base.ProgressValue * 100.0f, eGUIAlignmentMode.Percent);
            }
        }

        public StartPageProgressBar()
        {
            // Detaching and then re-adding both elements puts the frame first and the bar after it
            // in the child list.
            m_barElement.RemoveFromParent();
            m_frameElement.RemoveFromParent();

            AddChildGadget(m_frameElement, -1);
            AddChildGadget(m_barElement, -1);
        }
    }
}
