/*
 * Keeps the editor's status bar labels in step with the editor: cursor position, sprite size, the
 * frame counter and a message line. Initialise must run first: it looks up the labels, loads the
 * sprite through UpdateFromResource and subscribes to the texture-created and tool-selected
 * events. Process is then called with elapsed time; while a warning is showing it counts it down
 * and flashes it, and otherwise it polls the active tool for its info message. A warning holds the
 * message line for five seconds before tool messages take it back.
 */
using System;
using System.Linq;
using System.Diagnostics;
using SolbeTec.Core;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Tools;

namespace SolbeTec.Plugins.ImageEditor
{
	public class InfoBar
	{
		private ImageEditorModule			m_editor;
		
		private GUI.Gadgets.Label			m_labelCursor;
		private GUI.Gadgets.Label			m_labelImageDim;
		private GUI.Gadgets.Label			m_labelMessage;
		private GUI.Gadgets.Label			m_labelFrameNumber;
	
		/// <summary>
		/// Both dimensions read the current sprite and fall back to 0 when none is set, so bounds
		/// checks and the size label see 0 until UpdateFromResource supplies a sprite.
		/// </summary>
		private int ImageWidth => m_resource?.width ?? 0;
		private int ImageHeight=> m_resource?.height ?? 0;

		private string									m_toolMsg;
		private string[]								m_toolMsgArgs;
		private IImageEditorTool						m_activeTool;

		/// <summary>
		/// Seconds left on the current warning; while above zero, Process does not poll the tool's
		/// message.
		/// </summary>
		float											m_warningMsgTimer = 0.0f;
		const float										kWarningDisplayTime = 5.0f;
		const float										kWarningFlashRate = 8.0f;
		Colour											m_defaultMessageColour;

		GMSprite										m_resource;

		int												m_currentNumFrames;
		int												m_currentFrameNumber;

		public InfoBar(ImageEditorModule _module)
		{
			m_editor = _module;
		}
		public void Initialise(GUI.GUIBase statusBar, GMSprite _imageId)
		{	
			// -1 differs from any real frame index or count, so the first SetFrameNumber call
			// always writes the caption.
			m_currentNumFrames = -1;
			m_currentFrameNumber = -1;
		
			// With no status bar every label stays null and each setter below does nothing.
			if(statusBar != null)
			{
				m_labelCursor = statusBar.FindGadget<Label>("status_cursorpos",		true);
				m_labelImageDim = statusBar.FindGadget<Label>("status_dimensions",	true);
				m_labelMessage = statusBar.FindGadget<Label>("status_message",		true);
				m_labelFrameNumber = statusBar.FindGadget<Label>("status_frame_number",	true);
				m_defaultMessageColour = m_labelMessage.ContentColour;
			}
			UpdateFromResource(_imageId);

			m_editor.ImageManager.OnFrameTextureCreated.DoEveryTime(FrameTextureCreated);
			m_editor.ToolBox.OnToolSelected.DoEveryTime(OnToolSelectedEvent);
		}

		private void FrameTextureCreated(Data.ImageData _imageData, int _frameIndex)
		{
			// Only the first frame refreshes the size label, and it uses the sprite's width and
			// height rather than the image data passed in.
			if(_frameIndex == 0)
			{
				SetImageDimensions(ImageWidth, ImageHeight);
			}
		}


		public void SetCursorPos(int px, int py, string _test=null)
		{
			if(m_labelCursor != null)
			{
				m_labelCursor.Caption = string.Format("({0},{1})", px, py);
				// Positions from 0 to width-1 and 0 to height-1 keep the normal style; outside,
				// e.g. (-1,5) or x equal to the width, the grey style is chosen.
				bool bIsGrey	=	true;
				// Grey out operation if outside canvas
				if(px<0 || py<0 || px >= ImageWidth || py>=ImageHeight)
				{
					bIsGrey=false;
				}

				m_labelCursor.StyleName = bIsGrey? "status_bar_text_style" : "status_bar_text_style_grey";
			}
		}
		public void SetImageDimensions(int sx, int sy)
		{
			if(m_labelImageDim!= null)
			{
				m_labelImageDim.LocalisationCaption = "ImageEditor_StatusSize";
				m_labelImageDim.LocalisationArguments = new string[]{sx.ToString(), sy.ToString()};
			}
		}

		private void SetInfoMessage(string _locMessage, string[] _locArgs=null, bool _bWarningMsg=false)
		{
			if(m_labelMessage != null)
			{
				if(_locMessage == null)
				{
					m_labelMessage.RequestDisabled = true;
				}
				else
				{
					m_labelMessage.RequestDisabled = false;
					// The argument arrays are compared by reference, so a freshly built array
					// rewrites the caption even if its contents are unchanged.
					if(m_labelMessage.LocalisationCaption != _locMessage ||
						m_labelMessage.LocalisationArguments != _locArgs)
					{
						m_labelMessage.LocalisationCaption = _locMessage;
						m_labelMessage.LocalisationArguments = _locArgs;
					}
				}
				// A warning starts the timer and leaves colouring to Process; any other message
				// cancels a running warning and restores the default colour.
				if(_bWarningMsg)
				{
					m_warningMsgTimer = kWarningDisplayTime;
				}
				else
				{
					m_warningMsgTimer = 0;
					m_labelMessage.ContentColour = m_defaultMessageColour;
				}
			}
		}
		public void SetFrameNumber(int _frame)
		{
			int numFrames = m_resource?.frames?.Count ?? 0;
			if(m_labelFrameNumber != null)
			{
				if(_frame!=m_currentFrameNumber || numFrames != m_currentNumFrames)
				{
					m_currentFrameNumber = _frame;
					m_currentNumFrames = numFrames;

					// Frames are shown one-based: frame 0 of 3 reads "1/3".
					m_labelFrameNumber.Caption = string.Format("{0}/{1}", _frame+1, m_resource?.frames?.Count ?? 0);
				}
			}
		}

		internal void UpdateFromResource(GMSprite _imageView)
		{	
			m_resource = _imageView;
			SetImageDimensions(ImageWidth, ImageHeight);
			SetFrameNumber(0);
		}

		private void OnToolSelectedEvent(IImageEditorTool _tool)
		{
			m_activeTool = _tool;
			if(_tool!= null)
			{
				m_toolMsg = _tool.GetInfoMessage(ref m_toolMsgArgs);			
				SetInfoMessage(m_toolMsg, m_toolMsgArgs);
			}
		}

		public void ShowWarningMessage(string _msg)
		{
			SetInfoMessage(_msg, null, true);
		}

		public void Process(float _elapsedSeconds)
		{
			if(m_warningMsgTimer > 0)
			{
				m_warningMsgTimer = Math.Max(0, m_warningMsgTimer - _elapsedSeconds);

				// Flash the warning message
				Colour warningColour = m_defaultMessageColour;
				// Flashing happens only in the first second: timer*8 is truncated and even values
				// give red, so the colour toggles every eighth of a second, e.g. 4.8 gives 38
				// (red) and 4.9 gives 39 (default).
				if(m_warningMsgTimer >  kWarningDisplayTime - 1)
				{
					warningColour = ((int)(m_warningMsgTimer*kWarningFlashRate) & 1)==0? Colour.Red : m_defaultMessageColour;
				}
				if(m_labelMessage.ContentColour != warningColour)
				{
					m_labelMessage.ContentColour = warningColour;
				
				}
			}
			else if(m_activeTool != null)
			{
				// Probably saved the most recent info string from the tool, but try and get it again
				m_toolMsg = m_activeTool.GetInfoMessage(ref m_toolMsgArgs);			
				// Once the timer reaches zero this branch runs again and replaces the warning text
				// with the tool's message.
				SetInfoMessage(m_toolMsg, m_toolMsgArgs);
			}
		}
	}
}
