/*
 * A docked bar that steps through the tokens where a variable occurs. It shows which occurrence is
 * current out of how many, and moves the editor to each one through DocumentUtility.GoToToken.
 * Open replaces any bar already open, so the static Active holds at most one; Close disposes it
 * and clears Active. The bar closes on Escape, on its close button, or when it loses its parent.
 * Dispose detaches every handler the constructor attached.
 */
using System;
using System.Collections.Generic;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;

namespace DalroMex.Feather.GUI.Gadgets
{
    public sealed class OccurrencesGadget : GUIBase, IGadget, IDisposable
    {
        public static OccurrencesGadget Active { get; private set; }

        /// <summary>
        /// Null arguments throw. An empty result list closes any current bar and opens none. The
        /// new bar goes into the first child window of the workspace's tab panel, or onto the panel
        /// itself when it has no child windows.
        /// </summary>
        public static void Open(GmlVariable target, IReadOnlyList<Token> searchResults)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            if (searchResults == null)
            {
                throw new ArgumentNullException(nameof(searchResults));
            }

            Close();

            if (searchResults.Count > 0)
            {
                Active = new OccurrencesGadget(target, searchResults);
                
                var panel = FeatherModule.Instance.Ide.WindowManager.CurrentWorkspace.TabPanel;
                
                if (panel.ChildWindows.Count > 0)
                {
                    panel.ChildWindows[0].AddWindow(Active);
                }
                else
                {
                    panel.AddChildGadget(Active);
                }
            }
        }
        
        public static void Close()
        {
            // Dispose runs while Active still points at this bar, because Dispose removes Active
            // from its parent.
            Active?.Dispose();
            Active = null;
        }

        public GmlVariable Target { get; }
        
        private readonly IReadOnlyList<Token> searchResults;
        
        /// <summary>
        /// Starts at 0, which is shown as occurrence 1. GotoNext only increments it and reads it
        /// modulo the count, so it can exceed the count; GotoPrevious wraps negative values to the
        /// last item.
        /// </summary>
        private int index;
        
        private Label LabelOccurrences => FindGadget<Label>(nameof(LabelOccurrences), true);
        
        private Button ButtonPrevious => FindGadget<Button>(nameof(ButtonPrevious), true);
        
        private Button ButtonNext => FindGadget<Button>(nameof(ButtonNext), true);
        
        private Button ButtonClose => FindGadget<Button>(nameof(ButtonClose), true);
        
        public OccurrencesGadget(GmlVariable target, IReadOnlyList<Token> searchResults) : base("occurrences")
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            if (searchResults == null)
            {
                throw new ArgumentNullException(nameof(searchResults));
            }

            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID(nameof(OccurrencesGadget)));
            LayoutCreated();

            Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Percentage);
            Right = new GUIAlignmentInput(0, eGUIAlignmentMode.Percentage);
            Width = new GUIAlignmentInput(420, eGUIAlignmentMode.Percentage);
            Height = new GUIAlignmentInput(32, eGUIAlignmentMode.Percentage);
            
            ButtonPrevious.OnButtonClick += GotoPrevious;
            ButtonNext.OnButtonClick += GotoNext;
            ButtonClose.OnButtonClick += Close;
            OnSetParent.DoEveryTime(HandleOnSetParent);
            // HandleKeyDown does not check which window received the key, so Escape closes the bar
            // regardless; Dispose must remove this handler.
            SystemPlatform.OnKeyboardDown += HandleKeyDown;

            Target = target;
            this.searchResults = searchResults;
            
            // Called only after the fields are set, since it reads Target and searchResults.
            UpdateLayout();
        }

        /// <summary>
        /// Example with 3 results: from index 0, index becomes -1 and wraps to 2, the third token.
        /// From index 3, left by a wrapping GotoNext, it also goes to 2.
        /// </summary>
        public void GotoPrevious()
        {
            if (--index < 0)
            {
                index = searchResults.Count - 1;
            }
            
            DocumentUtility.GoToToken(this.searchResults[this.index % this.searchResults.Count]);
            UpdateLayout();
        }

        public void GotoNext()
        {
            // Example with 3 results at index 2: index becomes 3, and 3 % 3 selects the first
            // token, shown as 1 of 3.
            DocumentUtility.GoToToken(this.searchResults[++this.index % this.searchResults.Count]);
            UpdateLayout();
        }

        private void UpdateLayout()
        {
            // The arguments are the target's text, the 1-based current position and the total
            // count.
            this.LabelOccurrences.LocalisationArguments = new[]
            {
                this.Target.ToString(),
                ((index % searchResults.Count) + 1).ToString("G"),
                this.searchResults.Count.ToString("G")
            };
        }
        
        private void HandleKeyDown(int _window, KeyModifiers _mod, Scancode _scancode, Key _sym, bool _isRepeat, uint _unicode)
        {
            if (_sym == Key.Escape)
            {
                Close();
            }
        }

        private void HandleOnSetParent(GUIBase _newparent)
        {
            if (_newparent == null)
            {
                Close();
            }
        }

        public void Load(System.Xml.XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }
        
        public void AddLayout(System.Xml.XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }
        
        public System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _document)
        {
            System.Xml.XmlElement xmlElement = LayoutManager.SaveGadget(this, _parentNode, _document);
            LayoutManager.SaveContents(this, xmlElement, _document);
            return xmlElement;
        }

        public void Dispose()
        {
            // Handlers are removed before RemoveFromParent, so a null-parent notification from
            // that call cannot reach Close again through HandleOnSetParent.
            ButtonPrevious.OnButtonClick -= GotoPrevious;
            ButtonNext.OnButtonClick -= GotoNext;
            ButtonClose.OnButtonClick -= Close;
            OnSetParent.Remove(HandleOnSetParent);
            SystemPlatform.OnKeyboardDown -= HandleKeyDown;
            
            Active.RemoveFromParent();
        }
    }
}
