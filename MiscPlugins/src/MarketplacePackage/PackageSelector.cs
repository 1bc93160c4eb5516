/*
 * Runs a marketplace package-setup panel. It binds gadgets found by name in a given tab panel,
 * tracks the chosen package type, publisher account and package, and checks the user's input
 * before export. The constructor's flags pick one of three modes: a local package, a new package
 * ID, or an existing package chosen from a combo. That combo is filled from the current user's
 * publisher package list and refilled when an asynchronous update arrives. Choosing a publisher
 * either suggests a package ID or refilters the package combo. For local or new packages,
 * ValidatePackage builds the item that SelectedPackageItem returns, so it must run before that
 * item is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

using SolbeTec.Core.Utils;
using SolbeTec.User.Marketplace;
using SolbeTec.User;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
	internal class PackageSelector
	{
		public delegate void PackageTypeChanged( PackageExporter.ePackageType _type );
		public delegate void PackageSelected();

		public PackageExporter.ePackageType PackageType { get; private set; }
		/// <summary>
		/// Raised only when the type combo reports a non-negative list index, carrying the new
		/// PackageType.
		/// </summary>
		public WeakEvent<PackageTypeChanged> OnPackageTypeChanged = new WeakEvent<PackageTypeChanged>();
		/// <summary>
		/// Raised after an existing package is picked and the ID box, version boxes and type combo
		/// have been updated from it.
		/// </summary>
		public WeakEvent<PackageSelected> OnPackageSelected = new WeakEvent<PackageSelected>();

		private IWindowInterface m_windowMan = null;
		
		private ComboBox m_packageIdCombo = null;
		private ComboBox m_packageTypeCombo = null;
		private GUIBase m_categoryInfo = null;
		private Label m_categoryLabel = null;
		private Label m_packageInfoLabel = null;
		private ComboBox m_publisherAccountCombo = null;
		/// <summary>
		/// The three dot-separated parts of the version, in order, joined as "a.b.c" wherever a
		/// version string is built.
		/// </summary>
		private NumericTextBox[] m_versionBoxes = new NumericTextBox[3];
		private TextBox m_packageIdTextbox = null;
		private TextBox m_packageDisplayNameBox = null;
		private TextBox m_publisherNameBox = null;
		private CheckBox m_signPackageCheckbox = null;
		private TextBox m_changelogTextBox = null;

		public string PackageChangelog
		{
			get
			{
				if (m_changelogTextBox != null)
				{
					return m_changelogTextBox.Text;
				}
				else
				{
					return string.Empty;
				}
			}
		}

		private List<PublisherPackageItem> m_packages = null;
		private PublisherPackageItem m_selectedPackage = null;
		/// <summary>
		/// Only one warning or validation dialog is tracked at a time. Opening another closes this
		/// one, and its OnDestroyed handler clears the field.
		/// </summary>
		private Window m_msgBox = null;

		private List<PublisherAccountItem> m_publisherList = null;
		private PublisherAccountItem m_selectedPublisher = null;

		/// <summary>
		/// Both mode flags are set once in the constructor. They decide which gadgets are bound and
		/// which branch ValidatePackage takes.
		/// </summary>
		private bool m_bCreateNewPackageId = false;
		private bool m_bLocalPackage = false;

		public bool CreateNewPackage
		{
			get
			{
				return m_bCreateNewPackageId;
			}
		}

		public PublisherPackageItem SelectedPackageItem
		{
			get
			{
				if (m_selectedPackage != null)
				{
					// Each read writes the current box text into the selected item, so boxes 2, 1,
					// 0 give Version "2.1.0". The text is not checked here.
					string version = m_versionBoxes[0].Text + "." + m_versionBoxes[1].Text + "." + m_versionBoxes[2].Text;
					m_selectedPackage.Version = version;
				}
				return m_selectedPackage;
			}
		} 

		public PublisherAccountItem SelectedPublisher
		{
			get
			{
				// In existing-package mode this returns null, even though the publisher combo
				// still sets m_selectedPublisher there.
				if (!m_bCreateNewPackageId)
				{
					return null;
				}
				else
				{
					return m_selectedPublisher;
				}
			}
		}

		public bool SignPackage
		{
			get
			{
				// Non-local packages report true. Local ones follow the checkbox and report false
				// if no checkbox was found.
				return !m_bLocalPackage || (m_signPackageCheckbox != null && m_signPackageCheckbox.Checked);
			}
		}

		public string PublisherName
		{
			get 
			{
				// Local mode prefers the typed publisher name. Otherwise it falls back to the
				// selected account's name, or an empty string.
				if (m_bLocalPackage && m_publisherNameBox != null)
				{
					return m_publisherNameBox.Text;
				}
				else if (m_selectedPublisher != null)
				{
					return m_selectedPublisher.name;
				}
				return string.Empty;
			}
		}

		public PackageSelector( IWindowInterface _windowMan, bool _bCreateNewPackageId, bool _bLocalPackage, bool _bHaveCertificate, GUIBase _packageTabPanel )
		{
			m_windowMan = _windowMan;
			m_bCreateNewPackageId = _bCreateNewPackageId;
			m_bLocalPackage = _bLocalPackage;

			GUIBase packageTab = _packageTabPanel;

			m_packageTypeCombo = packageTab.FindGadget<ComboBox>( "package_type_combo" );

			m_categoryLabel = packageTab.FindGadget<Label>( "category_label" );
			m_packageInfoLabel = packageTab.FindGadget<Label>( "package_info" );
			// The category gadgets start disabled and are disabled again on every type change.
			m_categoryInfo = packageTab.FindGadget( "category_info" );
			if (m_categoryLabel != null)
			{
				m_categoryLabel.RequestDisabled = true;
			}
			if (m_categoryInfo != null)
			{
				m_categoryInfo.RequestDisabled = true;
			}

			if (m_packageTypeCombo != null)
			{
				// List items follow the enum's declaration order, and the type handler casts a
				// list index back to the enum, so the two orders must match. The handler is
				// attached after the first item is selected.
				m_packageTypeCombo.SelectionListBox.AddEnumList( typeof( PackageExporter.ePackageType ) );
				m_packageTypeCombo.SelectionListBox.SelectFirstItem( true );
				m_packageTypeCombo.OnSelectionChange.DoEveryTime( PackageSelector_OnPackageTypeChanged );
			}

			m_versionBoxes[0] = packageTab.FindGadget<NumericTextBox>( "version_box_1" );
			m_versionBoxes[1] = packageTab.FindGadget<NumericTextBox>( "version_box_2" );
			m_versionBoxes[2] = packageTab.FindGadget<NumericTextBox>( "version_box_3" );

			m_packageIdTextbox = packageTab.FindGadget<TextBox>( "package_id_textbox" );
			
			m_publisherAccountCombo = packageTab.FindGadget<ComboBox>( "publisher_account_combo" );
			if (m_publisherAccountCombo != null)
			{
				m_publisherAccountCombo.OnSelectionChange.DoEveryTime( OnPublisherSelected );
				// The account list arrives through a callback, and the combo is filled only then.
				RequestPublisherAccountList();
			}

			if (_bCreateNewPackageId || _bLocalPackage)
			{
				m_packageDisplayNameBox = packageTab.FindGadget<TextBox>( "display_name_textbox" );

				// New and local packages start at version 1.0.0. These lines expect the layout to
				// provide all three version boxes.
				m_versionBoxes[0].Text = "1";
				m_versionBoxes[1].Text = "0";
				m_versionBoxes[2].Text = "0";

				if (_bLocalPackage)
				{
					m_publisherNameBox = packageTab.FindGadget<TextBox>( "publisher_name_textbox" );
					m_signPackageCheckbox = packageTab.FindGadget<CheckBox>( "sign_check" );
					if (m_signPackageCheckbox != null)
					{
						if (!_bHaveCertificate)
						{
							m_signPackageCheckbox.Deactivated = true;
						}
					}
				}

			}
			else
			{
				m_changelogTextBox = packageTab.FindGadget<TextBox>("changelog_textbox");

				m_packageIdCombo = packageTab.FindGadget<ComboBox>( "package_id_combo" );
				// The combo is filled first from the list already held, then refilled by
				// OnPackageListUpdate when the update returns.
				m_packages = IDE.CurrentUser.GetCurrentPublisherPackageList();

				m_packageIdCombo.OnSelectionChange.DoEveryTime( PackageSelector_OnPackageSelected );
				PopulatePackageCombo();
				IDE.CurrentUser.UpdatePublisherPackageList( OnPackageListUpdate );
			}
		}

		private void PackageSelector_OnPackageTypeChanged( GUIBase _g )
		{
			// The position of the chosen gadget in the list is taken as the enum value.
			int index = m_packageTypeCombo.SelectionListBox.GetListItemIndex( _g );
			if (m_categoryLabel != null)
			{
				m_categoryLabel.RequestDisabled = true;
			}
			if (m_categoryInfo != null)
			{
				m_categoryInfo.RequestDisabled = true;
			}
			if (m_packageInfoLabel != null)
			{
				// The info caption is reset even when no valid index is found.
				m_packageInfoLabel.LocalisationCaption = "MPackage_NewPackageInfo_Other";
			}
			if (index >= 0)
			{
				this.PackageType = (PackageExporter.ePackageType)index;
				if (OnPackageTypeChanged.HasListeners)
				{
					OnPackageTypeChanged.Throw(this.PackageType);
				}
			}
		}

		public bool ValidatePackage()
		{
			// The local branch is tested first, so if both flags are set, the local rules apply.
			if (m_bLocalPackage)
			{
				if (!ValidateCreateLocalAsset())
				{
					return false;
				}

				string id = m_packageIdTextbox.Text;
				string name = m_packageDisplayNameBox.Text;
				string version = m_versionBoxes[0].Text + "." + m_versionBoxes[1].Text + "." + m_versionBoxes[2].Text;
				// Replaces any earlier selection with a new item built from the untrimmed box
				// text.
				m_selectedPackage = new PublisherPackageItem( id, name, version );
			}
			else if (!m_bCreateNewPackageId)
			{
				// Existing-package mode only requires that a package has been picked from the
				// combo.
				if (m_selectedPackage == null)
				{
					ShowMessage( "Marketplace_PackageIdRequired" );
					return false;
				}
			}
			else
			{
				if (m_selectedPublisher == null)
				{
					ShowMessage( "Marketplace_PublisherSelectionRequired" );
					return false;
				}
				if (!ValidateCreateAsset())
				{
					return false;
				}
				string id = m_packageIdTextbox.Text;
				string name = m_packageDisplayNameBox.Text;
				string version = m_versionBoxes[0].Text + "." + m_versionBoxes[1].Text + "." + m_versionBoxes[2].Text;
				m_selectedPackage = new PublisherPackageItem( id, name, version );
			}
			return true;
		}

		private void ShowMessage( string _msg, string[] _args = null ) 
		{
			if ( m_msgBox != null )
			{
				m_msgBox.Close( eWindowCloseReason.Cancel );
			}
			m_msgBox = MessageDialog.ShowWarning( "Dialog_Error", _msg, _args, true, null );
			// The identity check stops a late destroy of an older dialog from clearing the
			// reference to a newer one.
			m_msgBox.OnDestroyed.DoEveryTime( _g => { if (_g == m_msgBox) m_msgBox = null; } );
		}

		private bool ValidateCreateLocalAsset()
		{
			string displayName = (m_packageDisplayNameBox.Text).Trim();
			string packageId = (m_packageIdTextbox.Text).Trim();

			// The characters rejected in the package ID come from
			// RalvoVel.GetInvalidFileNameChars.
			char[] invalidFileNameChars = RalvoVel.GetInvalidFileNameChars();

			// The fields are trimmed before these checks, so a display name of only spaces counts
			// as empty.
			if ( string.IsNullOrEmpty( displayName ) || string.IsNullOrEmpty( packageId ) || packageId.IndexOfAny( invalidFileNameChars ) != -1 )
			{
				ShowMessage( "Package_Local_ValidationError" );
				return false;
			}

			return true;
		}

		private bool ValidateCreateAsset()
		{
			// Each slot marks one broken rule and maps to label_rule1..3 in the error dialog. The
			// slots are reused for the package ID checks, and they are all false by then because
			// any display-name failure returns first.
			bool[] bFail = { false, false, false };

			//display name rules
			//1. Must be atleast 5 characters
			//2. Must be no more than 30 characters
			//3. Must only contain valid ascii characters - valid list:
			//   [a-z],[A-Z],[0-9],space,-,_,.,&,',!,,
			//4. Must start with a letter ( not a number or space )
			string displayName = m_packageDisplayNameBox.Text;
			// For example, "Tool" has 4 characters and sets slot 0.
			if (displayName.Length < 5 || displayName.Length > 30)
			{
				bFail[0] = true;
			}
			// The length test guards the index. An empty name fails all three rules, since the
			// regex also needs at least one character.
			if (displayName.Length < 1 || !char.IsLetter( displayName[0] ))
			{
				bFail[1] = true;
			}

			// char.IsLetter accepts non-ASCII letters, but this pattern then rejects them through
			// slot 2.
			Regex regex = new Regex( "^[a-zA-Z0-9 \\-_\\.&'!,]+$" );
			bFail[2] = !regex.IsMatch( displayName );

			if (bFail[0] || bFail[1] || bFail[2])
			{
				ShowValidationErrorDialog( "create_new_asset_displayname_error", bFail );
				return false;
			}

			//packageid rules
			//1. Must have exactly 2 periods
			//2. Must not contain spaces
			//3. The first dot-seperated section of the IDmust only contain alpha characters - valid list:
			//   [a-z],[A-Z]
			//4. All other dot-seperated section of the ID must only contain alphanumeric characters - valid list:
			//   [a-z],[A-Z],[0-9]
			string packageId = m_packageIdTextbox.Text;
			// "com.PubOne.game1" gives three sections and passes. "com.acme" gives two and sets
			// slot 0. In "com..x" the empty middle section has no characters to reject.
			string[] sections = packageId.Split( '.' );

			if (sections.Length != 3)
			{
				bFail[0] = true;
			}

			if (packageId.Contains( ' ' ))
			{
				bFail[1] = true;
			}

			for (int i = 0; i < sections.Length; ++i)
			{
				string section = sections[i];
				for (int j = 0; j < section.Length; ++j)
				{
					char c = section[j];
					// The first section takes letters only, so "c0m" sets slot 2.
					if (i == 0)
					{
						if (!char.IsLetter( c ))
						{
							bFail[2] = true;
						}
					}
					else
					{
						if (!char.IsLetterOrDigit( c ))
						{
							bFail[2] = true;
						}
					}
				}
			}
			if (bFail[0] || bFail[1] || bFail[2])
			{
				ShowValidationErrorDialog( "create_new_asset_packageid_error", bFail );
				return false;
			}
			return true;
		}

		private void ShowValidationErrorDialog( string _layoutId, bool[] bFail )
		{
			// The layout's first gadget is used as the dialog window, with the rule labels and OK
			// button found by name inside it.
			List<IGadget> layout = m_windowMan.CreateLayout( _layoutId );
			Window win = layout[0] as Window;
			Label[] ruleBreakLabels = new Label[3];
			ruleBreakLabels[0] = win.FindGadget<Label>( "label_rule1" );
			ruleBreakLabels[1] = win.FindGadget<Label>( "label_rule2" );
			ruleBreakLabels[2] = win.FindGadget<Label>( "label_rule3" );

			Button okButton = win.FindGadget<Button>( "button_ok" );
			okButton.OnButtonClick.DoEveryTime( () => {
				win.Close( eWindowCloseReason.Cancel ); // Deletes up all the new GUI stuff
			} );

			// Broken rules are shown in White and passed ones in SlateGrey.
			for (int i = 0; i < Math.Min( ruleBreakLabels.Count(), bFail.Length ); ++i)
			{
				ruleBreakLabels[i].ContentColour = bFail[i] ? Colour.White : Colour.SlateGrey;
			}

			// Same single-dialog handling as ShowMessage, but the window is added and focused
			// through the window manager.
			if (m_msgBox != null)
			{
				m_msgBox.Close( eWindowCloseReason.Cancel );
			}
			m_msgBox = win;
			m_msgBox.OnDestroyed.DoEveryTime( _g => { if (_g == m_msgBox) m_msgBox = null; } );
			m_windowMan.AddWindow( m_msgBox, false, false );
			m_windowMan.SetFocus( m_msgBox );
		}

		private void RequestPublisherAccountList()
		{
			IDE.CurrentUser.UpdatePublisherAccountsList( (List<PublisherAccountItem> _accountList) => 
			{
				// The callback may arrive after the panel's gadgets are destroyed, so it does
				// nothing then. A null list is also ignored.
				if (m_publisherAccountCombo != null && !m_publisherAccountCombo.Destroyed)
				{
					if (_accountList != null)
					{
						m_publisherList = _accountList;

						if (m_publisherList != null)
						{
							foreach (PublisherAccountItem account in m_publisherList)
							{
								Label l = new Label(account.name);
								l.StyleName = "list_box_enum_label";
								// The Tag carries the account, which OnPublisherSelected reads
								// back.
								l.Tag = account;
								m_publisherAccountCombo.SelectionListBox.AddListItem(l);
							}
						}
						// Selecting the first item makes it the default publisher through
						// OnPublisherSelected.
						m_publisherAccountCombo.SelectionListBox.SelectFirstItem(true);
					}
				}
			} );
		}

		public void OnClose()
		{
			if ( m_msgBox != null )
			{
				m_msgBox.Close( eWindowCloseReason.Cancel );
				m_msgBox = null;
			}
		}

		private void OnPackageListUpdate( List<PublisherPackageItem> _packageList )
		{
			Log.WriteLine( eLog.Default, "New publisher package list received!" );
			// A null list keeps the previous list and the combo as they are.
			if (_packageList != null)
			{
				m_packages = _packageList;
				PopulatePackageCombo();
			}
		}

		private void PopulatePackageCombo()
		{
			if (m_packageIdCombo != null && !m_packageIdCombo.Destroyed)
			{
				if (m_packages != null)
				{
					// The combo is cleared before refilling, so it shows only packages for the
					// current publisher.
					m_packageIdCombo.SelectionListBox.RemoveAllListItems(false);
					foreach (PublisherPackageItem pkg in m_packages)
					{
						// With no publisher selected, every package is listed. Otherwise only
						// packages whose PublisherId matches the account id are listed.
						if (m_selectedPublisher == null || pkg.PublisherId == m_selectedPublisher.id)
						{
							Label l = new Label(pkg.Name);
							l.StyleName = "list_box_enum_label";
							l.Tag = pkg;
							m_packageIdCombo.SelectionListBox.AddListItem(l);
						}
					}
				}
				// This runs even when m_packages is null, picking whatever the combo already
				// holds.
				m_packageIdCombo.SelectionListBox.SelectFirstItem(true);
			}
		}

		private void OnPublisherSelected( GUIBase _item )
		{
			// A gadget whose Tag is not an account leaves the selection null and suggests no ID.
			var account = _item.Tag as PublisherAccountItem;
				
			m_selectedPublisher = account;
			if (m_bCreateNewPackageId)
			{
				if (m_selectedPublisher != null)
				{
					string projName = MacroExpansion.Expand("${project_name}");
					if (string.IsNullOrEmpty(projName))
					{
						projName = "assetname";
					}

					// Publisher "Pub One" and project "my-game 2" give "com.PubOne.mygame2". An
					// empty project name falls back to "assetname".
					string id = "com." + AlphaNumericString(m_selectedPublisher.name) + "." + AlphaNumericString(projName);
					m_packageIdTextbox.Text = id;
				}
			}
			else
			{
				PopulatePackageCombo();
			}
		}

		private string AlphaNumericString( string _str )
		{
			// Keeps only characters that char.IsLetterOrDigit accepts. Null input gives an empty
			// string.
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			if (_str != null)
			{
				foreach (char c in _str)
				{
					if (char.IsLetterOrDigit( c ))
					{
						sb.Append( c );
					}
				}
			}

			return sb.ToString(); 
		}

		private void PackageSelector_OnPackageSelected( GUIBase _item )
		{
			var package = _item.Tag as PublisherPackageItem;
			if (package != null)
			{
				m_selectedPackage = package;
				if (m_packageIdTextbox != null)
				{
					m_packageIdTextbox.Text = package.PackageID;
				}

				// The boxes are reset to 1.0.0 first, so a short or missing version keeps the
				// defaults. For example, "2.5" shows 2.5.0, and any sections after the third are
				// ignored.
				for (int index = 0; index < 3; ++index)
				{
					m_versionBoxes[index].Text = (index == 0 ? "1" : "0");
				}
				if (!string.IsNullOrEmpty( package.Version ))
				{
					string[] sections = package.Version.Split( '.' );

					for (int index = 0; index < 3 && index < sections.Length; ++index)
					{
						m_versionBoxes[index].Text = sections[index];
					}
				}

				PackageExporter.ePackageType type = PackageExporter.ePackageType.Asset;
				// Picking an existing package sets the type combo to Asset by its enum value as a
				// list index, so enum order and list order must match.
				m_packageTypeCombo.SelectionListBox.SelectListItem( (int)(type), true );

				if (OnPackageSelected.HasListeners)
				{
					OnPackageSelected.Throw();
				}
			}
		}
	}
}
