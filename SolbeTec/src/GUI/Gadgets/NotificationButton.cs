/*
 * Drives a toggle button that opens a dropdown listing notifications grouped by category, and
 * shows short-lived pop-ups for new notifications. The button's pressed state opens or closes the
 * dropdown. The dropdown's own active-state changes feed back into the button through a deferred
 * toggle. A static dictionary shared by every instance holds the current notifications;
 * SetNotifications rebuilds the tree from it, and opening the dropdown marks them all read.
 * Pop-ups are queued in arrival order: each fades in only after the one before it finishes, stacks
 * below it, and fades out on a timer, on a click or on dismissal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.User.Notifications;
using SolbeTec.Timers;
using SolbeTec.Plugins;

namespace SolbeTec.GUI.Gadgets
{
    public class NotificationButton : ToggleButton
    {
        /// <summary>
        /// Dropdown shown while the button is pressed; after it renders,
        /// Notification_PostPopUpRender draws this button again.
        /// </summary>
        private PopupWindow mPopupWindow;
        private StackPanel m_stack;
        
        /// <summary>
        /// Pop-ups in arrival order; an entry leaves the list only when its fade-out animation
        /// completes, so list order drives both the fade-in queue and the stacking.
        /// </summary>
        private List<NotificationPopUpInfo> m_notifications;

        /// <summary>
        /// Per pop-up state: FadeIn is non-null while it is sliding in, and FadeOut becomes
        /// non-null once discarding starts, which also guards against a second fade-out.
        /// </summary>
        private class NotificationPopUpInfo
        {
            public Notification Notification;
            public NotificationAnimation PopUp;
            public AnimationSequence FadeIn;
            public AnimationSequence FadeOut;
            public DranoTor Timer;
        }

        /// <summary>
        /// Shared by all instances and replaced wholesale by SetNotifications.
        /// </summary>
        static Dictionary<string, List<Notification>> mCurrentNotifications = new Dictionary<string, List<Notification>>();

        TreeView mNotificationTree;

        /// <summary>
        /// Read inside the deferred callback, so when several requests arrive in one input pass,
        /// the last one wins.
        /// </summary>
        bool m_requestedState;

        /// <summary>
        /// Pixel top that the first pop-up slides to; later pop-ups stack below it.
        /// </summary>
        [CSS("notification_top", "the y offset for the first notification pop up", eCSSMode.Style)]
        protected float NotificationTopOffset { get; set; }

        public NotificationButton()
        {
            NotificationTopOffset = 32;

            StyleName = "notification_button";
            OnButtonStateChange.DoEveryTime(Notification_UpdatePopUp);

            m_notifications = new List<NotificationPopUpInfo>();

            mPopupWindow = new PopupWindow();
            mPopupWindow.StyleName = "notification_popup";
            // When the dropdown deactivates on its own, the button's pressed state is brought back
            // in line.
            mPopupWindow.OnActiveStateChange.DoEveryTime(Notification_UpdateToggle);
            mPopupWindow.OnPostRender.DoEveryTime(Notification_PostPopUpRender);

            m_stack = new StackPanel();
            m_stack.StackOrder = eStackOrder.TopToBottom;
            m_stack.ResizeMode = eStackPanelResizeMode.ResizeHeight;
            m_stack.Left = GUIMeasurement.NativePixels(0);
            m_stack.Top = GUIMeasurement.NativePixels(0);
            m_stack.Width = GUIMeasurement.Percentage(100);

            mNotificationTree = new TreeView();
            mNotificationTree.AllowDrag = false;
            mNotificationTree.StyleName = "notification_treeview";
            // Only notification nodes carry a Notification tag; other tags give null through the
            // as-cast, and PerformNotificationAction ignores null.
            mNotificationTree.OnSelectedNodesChanged.DoEveryTime((_gadgetsSelected) =>
            {
                foreach (var i in _gadgetsSelected)
                {
                    var notif = i.Tag as Notification;
                    PerformNotificationAction(notif);
                }
            });
            
            m_stack.AddChildGadget(mNotificationTree);
            
            mPopupWindow.AddChildGadget(m_stack, 0, 0, 1, 1);

            // The first layout pass fills the tree from the static dictionary, so a button created
            // after notifications arrived still lists them.
            OnLayoutUpdate.DoOnce((_updated, _contentArea, _clipArea) =>
            {
                this.SetNotifications(mCurrentNotifications);
            });

            // The button stays disabled until the IDE has loaded.
            Deactivated = true;
            WindowManager.OnIDELoaded.DoOnce(() => { Deactivated = false; });
            
            SetupExpiringLicenseLayout();
        }

        private void SetupExpiringLicenseLayout()
        {
            // Continues only when the chain yields exactly true; a null anywhere along it returns
            // early.
            if(IDE.UserManager?.A()?.License?.I() != true)
                return;
            
            IList<IGadget> lGadgets = LayoutManager.CreateLayout("Notification_BuyNow");
            // The layout must produce exactly one gadget, or the banner is skipped.
            if (lGadgets == null || lGadgets.Count != 1)
            {
                YYDebug.MissingLayout("Notification_BuyNow", nameof(SetupExpiringLicenseLayout), "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Core\\IDE\\GUI\\Gadgets\\NotificationButton.cs", 120);
                return;
            }
            GUIBase lGadget = (GUIBase)lGadgets[0];
            
            lGadget.OnRender.DoEveryTime(lGadget.RenderContent);
            lGadget.HandleMouseEvents = true;
            // The whole banner and its button both run the same command.
            lGadget.OnMouseUp.DoEveryTime((_, __, ___) =>
            {
                Command.execute("open_renewal_notification");
            });

            Button btn = lGadget.FindGadget<Button>("btn_buynow");
            if(btn != null)
                btn.OnButtonClick.DoEveryTime(() => { Command.execute("open_renewal_notification"); });

            Label l_message = lGadget.FindGadget<Label>("label_message");

            if (l_message != null)
            {
                // Starts from a null key and DateTime.MaxValue, then keeps the earliest date among
                // pairs with non-empty keys; Compare returns 1 when the kept date is later. For
                // example, with dates on the 10th and the 5th, the 5th is kept. If no pair
                // qualifies, the date stays MaxValue.
                KeyValuePair<string, DateTime> lPendingExpiry = new KeyValuePair<string, DateTime>(null, DateTime.MaxValue);
                foreach (var dateTime in IDE.UserManager.A().License.F())
                {
                    if (!string.IsNullOrEmpty(dateTime.Key) && DateTime.Compare(lPendingExpiry.Value, dateTime.Value) == 1)
                        lPendingExpiry = dateTime;
                }

                // Ceiling rounds partial days up, so 2.1 days gives 3 and 0.5 days gives 1.
                int daysToExpiry = (int)Math.Ceiling((lPendingExpiry.Value - DateTime.UtcNow).TotalDays);
                l_message.LocalisationArguments = new[] { daysToExpiry.ToString() };
            }
            
            // Index 0 places the banner above the tree in the stack.
            m_stack.AddChildGadget(lGadget, 0);
        }

        private bool HasUnread()
        {
            // True if any notification in any category is unread.
            return mCurrentNotifications.Any(_kvp => _kvp.Value.Any(_n => _n.unread));
        }

        /// <summary>
        /// A null notification does nothing. Otherwise the command runs only when it is non-empty,
        /// and the notification is then dismissed and the dropdown asked to close.
        /// </summary>
        void PerformNotificationAction(Notification _notification)
        {
            if (_notification != null)
            {
                if (!string.IsNullOrEmpty(_notification.command))
                    Command.execute(_notification.command, _notification.param);
                DismissNotification(_notification);
                Notification_UpdateToggle(false);
            }
        }

        void DismissNotification(Notification _notification)
        {
            // Clears the notification from this button's pop-ups and tree first, then from
            // NotificationManager.
            var lst = new List<Notification> {_notification};
            DismissNotifications(lst);
            NotificationManager.DismissNotification(_notification, true);
        }

        /// <summary>
        /// Each non-empty category adds a spacer node, styled as a top margin for the first
        /// category and as a split after that, then a category label node, then its notifications.
        /// Each notification is inserted at index 0 under its category, so [a, b, c] is shown as c,
        /// b, a. Empty categories add nothing.
        /// </summary>
        public void SetNotifications(Dictionary<string, List<Notification>> _notifications)
        {
            mNotificationTree.RemoveAllNodes();

            lock (mCurrentNotifications)
                mCurrentNotifications = _notifications;

            var hasCategories = true;

            lock (mCurrentNotifications)
            {
                foreach (var category in mCurrentNotifications)
                {
                    if (category.Value.Count == 0) continue;

                    var lStackPanel = new StackPanel();
                    if (hasCategories)
                        lStackPanel.StyleName = "notification_top_margin";
                    else
                        lStackPanel.StyleName = "notification_split";
                    var lSplitNode = new TreeViewNode(lStackPanel, "treeViewNode", "treeviewnode_panel");
                    lSplitNode.Selectable = false;
                    lSplitNode.AllowDrag = false;
                    mNotificationTree.AddNode(lSplitNode);
                    hasCategories = false;

                    Label lLabel = new Label();
                    lLabel.LocalisationCaption = category.Key;
                    TreeViewNode nCategoryNode = new TreeViewNode(lLabel, "treeViewNode", "treeviewnode_panel");
                    nCategoryNode.Expanded = true;
                    // A non-null Tag with no children is how DismissNotifications recognises an
                    // emptied category node.
                    nCategoryNode.Tag = lLabel;
                    nCategoryNode.SetExpandCollapseStyleName("notification_treenode");
                    mNotificationTree.AddNode(nCategoryNode);

                    foreach (var n in category.Value)
                    {
                        TreeViewNode nTreeViewNode = new TreeViewNode(new Label
                        {
                            Caption = n.label, 
                            LocalisationCaption = n.localisedLabel,
                            LocalisationArguments = n.localisedLabelArgs
                        }, "treeViewNode", "treeviewnode_panel");
                        nTreeViewNode.Selectable = true;
                        nTreeViewNode.Tag = n;
                        nTreeViewNode.SetExpandCollapseStyleName("notification_treenode");
                        mNotificationTree.AddNode(nTreeViewNode, nCategoryNode, 0);
                    }
                }
            }

            // With unread items the button takes the unread style. Otherwise an empty tree gets a
            // placeholder node; a non-empty tree with nothing unread leaves the style as it is.
            if (HasUnread())
            {
                StyleName = "notification_button_unread";
            }
            else if (mNotificationTree.Nodes.Count == 0)
            {
                // The placeholder's Tag is null, so selecting it performs no action.
                TreeViewNode emptyNotifNode = new TreeViewNode(new Label{LocalisationCaption = "Notification_NoNotifications", Deactivated = true}, "treeViewNode", "treeviewnode_panel");
                emptyNotifNode.StyleName = "notifications_empty_node";
                emptyNotifNode.HandleMouseEvents = false;
                mNotificationTree.AddNode(emptyNotifNode);
            }
        }

        void OnNotificationMouseDown(NotificationPopUpInfo _info)
        {
            // Performing the action also dismisses the notification, which reaches
            // FadeOutNotification again, where the FadeOut guard stops it.
            FadeOutNotification(_info);
            PerformNotificationAction(_info.Notification);
        }

        void OnNotificationCloseClick(NotificationPopUpInfo _info)
        {
            FadeOutNotification(_info);
            DismissNotification(_info.Notification);
        }

        void OnNotificationFadeInComplete(NotificationPopUpInfo _info)
        {
            // Clearing FadeIn before chaining marks this pop-up as no longer entering, then the
            // next entry in the list starts its fade-in.
            _info.FadeIn = null;
            var lIndex = m_notifications.IndexOf(_info) + 1;
            if (lIndex < m_notifications.Count)
                FadeInNotification(m_notifications[lIndex]);
        }

        void FadeInNotification(NotificationPopUpInfo _info)
        {
            var lIndex = m_notifications.IndexOf(_info);
            var lTarget = _info.PopUp;
            var lPrevTarget = lIndex == 0 ? null : m_notifications[lIndex - 1].PopUp;

            var screenRect = new rect(0, 0, WindowManager.Width, WindowManager.Height);
            // The pop-up is laid out against a full-screen rect first, so its height is known
            // before it is positioned.
            lTarget.UpdateLayout(true, true, screenRect, screenRect, screenRect, 1);
            var lHeight = lTarget.RelativeContentRect.h;
            if (lPrevTarget == null)
            {
                // The first pop-up starts fully above the screen and targets
                // NotificationTopOffset. A later one starts at the previous pop-up's destination
                // and targets that plus its own height; with offset 32 and a second pop-up 40
                // high, it goes from 32 to 72.
                lTarget.Top = new GUIMeasurement(-lHeight, eGUIMeasurementMode.Pixel);
                lTarget.TopDestination = NotificationTopOffset;
            }
            else
            {
                lTarget.Top = new GUIMeasurement(lPrevTarget.TopDestination, eGUIMeasurementMode.Pixel);
                lTarget.TopDestination = lPrevTarget.TopDestination + lHeight;
            }
            
            lTarget.Left = null;
            // Right-aligns the pop-up with the button's right edge, measured from the screen's
            // right side.
            lTarget.Right = new GUIMeasurement(WindowManager.Width - this.AbsoluteContentRect.right, eGUIMeasurementMode.Pixel);

            _info.FadeIn = AnimationManager.Begin(lTarget, "notification_popup", () => { this.OnNotificationFadeInComplete(_info); });

            // The timer runs for the larger of the settings value and the notification's own
            // timeout, counted from the start of the fade-in, then fades the pop-up out.
            _info.Timer = new DranoTor(false, Math.Max(NotificationManager.Settings.NotificationFadeOut, _info.Notification.timeoutMs),
               () => { this.FadeOutNotification(_info); });
            _info.Timer.Start();

            lTarget.ActivatePopup(false, IDE.WindowManager.FindContainingDesktop(this));

            // Fix for z-fighting with the multiple notifications
            if (m_notifications.Count > 1)
            {
                IDE.WindowManager.Window2Back(lTarget, false);
            }
        }

        /// <summary>
        /// Aborting an unfinished fade-in clears FadeIn and starts the next queued pop-up at once.
        /// </summary>
        void FadeOutNotification(NotificationPopUpInfo _info)
        {
            // A pop-up already being discarded is left alone, so a timer and a click landing
            // together start only one fade-out.
            if (_info.FadeOut != null)
                return;

            if (_info.FadeIn != null)
            {
                AnimationManager.Abort(_info.FadeIn);
                OnNotificationFadeInComplete(_info);
            }

            // Until this completes, the entry stays in the list, and its TopDestination is still
            // used to place later pop-ups.
            _info.FadeOut = AnimationManager.Begin(_info.PopUp, "notification_discard", () =>
            {
                _info.PopUp.Destroy();
                m_notifications.Remove(_info);
            });
            if (_info.Timer != null)
                _info.Timer.Stop();
        }

        public void DismissNotifications(List<Notification> _notifications)
        {
            // Notifications are matched by id in the tree, but by reference in the pop-up list.
            foreach(var lNotif in _notifications)
            {
                // Pop-up
                var lInfo = this.m_notifications.Find(_x => _x.Notification == lNotif);
                if (lInfo != null)
                    this.FadeOutNotification(lInfo);
                
                // Tree view
                bool lFound = false;
                for (int i = 0; i < mNotificationTree.Nodes.Count; i++)
                {
                    var nCategory = mNotificationTree.Nodes[i];
                    if (nCategory != null)
                    {
                        foreach (TreeViewNode nNotif in nCategory.Nodes)
                        {
                            var lNotification = nNotif.Tag as Notification;
                            if (lNotification != null && lNotification.id == lNotif.id)
                            {
                                // The inner loop stops right after removal, so enumeration does
                                // not continue over the changed child collection.
                                nCategory.RemoveNode(nNotif);
                                nCategory.DirtyLayout();
                                lFound = true;
                                break;
                            }
                        }
                        // Spacer nodes have no Tag and never match here. An emptied category is
                        // removed together with the spacer node before it, and i steps back two to
                        // account for both removals.
                        if (nCategory.Tag != null && nCategory.Nodes.Count == 0)
                        {
                            nCategory.RemoveAllNodes(false);
                            mNotificationTree.RemoveNode(mNotificationTree.Nodes[i - 1]);
                            mNotificationTree.RemoveNode(nCategory);
                            i -= 2;
                            lFound = true;
                        }

                        // Each notification is removed from at most one category.
                        if (lFound)
                            break;
                    }
                }
            }

            // Restores the normal style only when the tree has become empty.
            UpdateNotifications();
        }

        void Notification_UpdatePopUp(bool _state)
        {
            // The dropdown is activated, then placed just below the button and right-aligned with
            // it, then laid out against the screen. Opening it marks every notification read and
            // drops the unread style.
            if (_state)
            {
                var lClientRect = this.AbsoluteContentRect;
                mPopupWindow.ActivatePopup(true);
                mPopupWindow.Top = new GUIMeasurement(lClientRect.bottom, eGUIMeasurementMode.Pixel);
                mPopupWindow.Left = null;
                mPopupWindow.Right = new GUIMeasurement(WindowManager.Width - lClientRect.right, eGUIMeasurementMode.Pixel);
        
                var lScreenRect = new rect(0, 0, WindowManager.Width, WindowManager.Height);
                mPopupWindow.UpdateLayout(true, true, lScreenRect, lScreenRect, lScreenRect, 1);

                foreach (var kvp in mCurrentNotifications)
                {
                    foreach (var notification in kvp.Value)
                    {
                        notification.unread = false;
                    }
                }

                StyleName = "notification_button";
            }
            else
            {
                mPopupWindow.DeactivatePopup();
            }
        }

        void UpdateNotifications()
        {
            if (mNotificationTree.Nodes.Count == 0)
            {
                StyleName = "notification_button";
            }
        }

        public void ShowNotificationMessage(Notification _notification)
        {
            // && binds before ||, so this returns for a null notification, or when pop-ups are
            // turned off in settings and the notification does not set ignorePreference.
            if (_notification == null || !_notification.ignorePreference && !NotificationManager.Settings.NotificationPopups)
                return;

            var lInfo = new NotificationPopUpInfo();

            // The entry is added before the idle check, so the new entry, whose FadeIn is still
            // null, takes part in that check.
            this.m_notifications.Add(lInfo);

            lInfo.Notification = _notification;
            lInfo.PopUp = new NotificationAnimation(_notification.useDpi, _notification.layout);
            lInfo.PopUp.OnMouseDown.DoEveryTime((_x, _y, _buttons) => { this.OnNotificationMouseDown(lInfo); });
            var lClose = lInfo.PopUp.FindGadget<Button>("notification_close");
            if (lClose != null)
                lClose.OnButtonClick.DoEveryTime(() => { this.OnNotificationCloseClick(lInfo); });

            // Idle means no pop-up is mid-fade-in, so the new one starts at once; otherwise it
            // waits for its predecessor's fade-in to complete and chain to it.
            bool lIdle = this.m_notifications.All(_x => _x.FadeIn == null);
            if (lIdle)
                FadeInNotification(lInfo);

            var lTitle = lInfo.PopUp.FindGadget<Label>("label_title");
            var lMessage = lInfo.PopUp.FindGadget<Label>("label_message");
            // Both the plain and the localised message captions are assigned from the
            // notification.
            lTitle.LocalisationCaption = _notification.localisedCategory;
            lMessage.Caption = _notification.label;
            lMessage.LocalisationCaption = _notification.localisedLabel;
            lMessage.LocalisationArguments = _notification.localisedLabelArgs;

            if (HasUnread())
            {
                StyleName = "notification_button_unread";
            }
        }

        void Notification_UpdateToggle(bool _state)
        {
            m_requestedState = _state;
            // The change is deferred until after input processing. Each call registers its own
            // callback, but all of them read m_requestedState; a request matching the current
            // Pressed state does nothing.
            WindowManager.OnPostInput.DoOnce(() => 
            {
                if (Pressed != m_requestedState)
                {
                    NewPressed = m_requestedState;
                    ButtonClicked(false);
                }
            });
        }

        void Notification_PostPopUpRender(TimeSpan _deltatime, rect _renderArea)
        {
            // Redraws this button after the dropdown renders, using the parent's absolute position
            // and scale as a translation matrix with the scale on its diagonal. The matrix push is
            // skipped when there is no offset and the scale is 1.
            bool lTransform = false;

            if (parent != null)
            {
                var lPos = ParentAbsolutePosition;
                var lScale = this.Layout.AbsoluteScale;
                lTransform = lPos.x != 0 || lPos.y != 0 || lScale != 1;

                if (lTransform)
                {
                    var lMatrix = Matrix4.CreateTranslation(lPos.x, lPos.y, 0);
                    lMatrix.Row0.X = lScale;
                    lMatrix.Row1.Y = lScale;
                    lMatrix.Row2.Z = lScale;
                    Graphics.Scene.PushMatrix(lMatrix);
                }

                Graphics.Scene.PushClipRect(parent.RelativeClipRect);
            }

            Render(_deltatime);

            if (parent != null)
            {
                // Pops happen in the reverse order of the pushes: the clip rect first, then the
                // matrix if one was pushed.
                Graphics.Scene.PopClipRect(1);
                if (lTransform)
                    Graphics.Scene.PopMatrix();
            }
        }
    }
}
