/*
 * Turns surveys from the IDE's survey manager into scheduled notifications and a star-rating
 * dialog, and records when each survey was dismissed. Initialise hooks the survey-added event and
 * the plugin commands. AddNewSurvey builds a SurveyDialogInfo for each survey, pairing its
 * questions as a rating plus a comment, and sets its show time from the first-login time, its
 * custom variables and any stored dismiss time. Tick, registered once a project loads, posts a
 * notification for each due survey and opens the dialog. The dialog's buttons write ratings and
 * comments back into shared SurveyDialogQuestion objects, which SubmitAllSurveys sends; dismiss
 * times persist to a JSON file in the system cache directory.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.User.Notifications;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Graphics;
using System.Linq;
using SolbeTec.FileAPI;

namespace SolbeTec.User.Survey
{
	public static class SurveyDialogManager
	{
		/// <summary>
		/// Preference holder registered with the PreferencesManager in OnIDELoaded; the constructor
		/// values are the defaults until stored preferences are fetched with Get.
		/// </summary>
		private sealed class Preferences
		{
			[SolbeTec.Core.Utils.Preferences.Prefs("machine.General Settings.show_surveys", "Show Surveys", "Surveys_OptIn", SolbeTec.Core.Utils.Preferences.ePrefType.boolean, new object[] { "disabledForFree" })]
			public bool Show_Surveys { get; set; }

			[SolbeTec.Core.Utils.Preferences.Prefs("machine.General Settings.Debug.Surveys.show_immediately", "Show Surveys Immediately", null, SolbeTec.Core.Utils.Preferences.ePrefType.boolean, new object[] { })]
			public bool Show_Immediately { get; set; }

			public Preferences()
			{
				this.Show_Surveys = true;
				this.Show_Immediately = false;
			}
		}

		/// <summary>
		/// Replaced with a fresh instance from PreferencesManager on project load and on any
		/// matching preference change, so Tick always reads the latest settings through this field.
		/// </summary>
		private static Preferences mPreferences = new Preferences();
		/// <summary>
		/// Handle of the load_project command, kept so OnProjectLoaded can unregister itself and
		/// run only for the first project load.
		/// </summary>
		private static long mProjectLoadId = 0;

		public static void Initialise()
		{
			IDE.SurveyManager.OnSurveyAdded += AddNewSurvey;

			// Exposes DisplaySurvey as the plugin function yy_display_survey, which is the action
			// each survey notification created in Tick names, passing the SurveyDialogInfo as its
			// parameter.
			SolbeTec.Plugins.Attributes.Function SurveyManager_DisplaySurveys = new SolbeTec.Plugins.Attributes.Function("SurveyManager_DisplaySurveys", "yy_display_survey", "Display Surveys", "function", null);
			MethodInfo mInfo;
			mInfo = typeof(SurveyDialogManager).GetMethod("DisplaySurvey", BindingFlags.Static | BindingFlags.Public);
			SurveyManager_DisplaySurveys.method = new SolbeTec.Plugins.MethodContainer(mInfo);
			SolbeTec.Plugins.Command.add(SurveyManager_DisplaySurveys, (object)null);

			mProjectLoadId = SolbeTec.Plugins.Command.add(new SolbeTec.Plugins.CommandCall_NoReturn(OnProjectLoaded), "SurveyDisplayManager_OnProjectLoaded", "load_project", "On Project Loaded");
			SolbeTec.Plugins.Command.add(new SolbeTec.Plugins.CommandCall_NoReturn(OnIDELoaded), "SurveyDisplayManager_OnIDELoaded", "ide_loaded", "On IDE Loaded");

			// Sets FirstLoginTime before any SurveyDialogInfo is built, since each one copies that
			// value at construction and SetTimeToShow adds its delay to it.
			CheckFirstLogin();
			LoadDismissedSurveyData();
		}

		/// <summary>
		/// Set by the exit and restart hooks and cleared when a close is cancelled; Tick checks it
		/// only on the show-immediately path.
		/// </summary>
		private static bool isQuitting = false;

		public static void OnIDELoaded()
		{
			SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.User.Survey.SurveyDialogManager.Preferences));
			// Both survey preference keys contain "General Settings", so any change under that
			// section reloads the whole preference object.
			SolbeTec.Core.Utils.Preferences.PreferencesManager.OnChange += (List<string> _changes) =>
			{
				if (_changes.Any((string _pref) => _pref.Contains("General Settings")))
				{
					mPreferences = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<SolbeTec.User.Survey.SurveyDialogManager.Preferences>();
				}
			};

			Star = new Image();
			Star.ImagePath = "Survey/survey_star_filled.png";
		}

		public static void OnProjectLoaded()
		{
			mPreferences = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<SolbeTec.User.Survey.SurveyDialogManager.Preferences>();
			// Surveys are held back until five minutes after the project load, unless
			// Show_Immediately is on.
			ProjectLoadTimeOffset = System.DateTime.UtcNow + new TimeSpan(0, 5, 0);
			SolbeTec.Plugins.Command.add(new SolbeTec.Plugins.CommandCall_NoReturn(Tick), "SurveyDialogManager_Tick", "ide_tick", "Survey Dialog Manager tick");
			SolbeTec.Plugins.Command.add(new SolbeTec.Plugins.CommandCall_NoReturn(RequestExitIDE), "SurveyDialogManager_RequestExitIDE", "request_exit_ide", "Survey Dialog Manager exit ide");
			SolbeTec.Plugins.Command.add(new SolbeTec.Plugins.CommandCall_NoReturn(RequestRestartIDE), "SurveyDialogManager_RequestRestartIDE", "request_restart_ide", "Survey Dialog Manager restart ide");
			SolbeTec.Plugins.Command.add(new SolbeTec.Plugins.CommandCall_NoReturn(CloseCancelled), "SurveyDialogManager_CloseCancelled", "request_close_cancelled", "Survey Dialog Manager close cancelled");
			// Unregisters this handler so later project loads do not register the tick and quit
			// hooks a second time.
			SolbeTec.Plugins.Command.remove(mProjectLoadId);
		}

		private static void CheckFirstLogin()
		{
			// The creation time of the cached survey list is taken as the first-login time; if the
			// file is missing, FirstLoginTime keeps its static initial value, the time the class
			// was first used.
			string fullPath = SolbeTec.FileAPI.FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${system_cache_directory}", "Survey", "survey_list.json")));
			if (SolbeTec.FileAPI.FileSystem.FileExists(fullPath, null, null).wait() == global::Core.CoreOS.FileAPI.FileError.OK)
			{
				FirstLoginTime = System.IO.File.GetCreationTimeUtc(fullPath);
			}
		}

		/// <summary>
		/// Rating state for one question: 0 means unanswered, -1 means not applicable, and 1 to 5
		/// is the number of stars chosen.
		/// </summary>
		public class SurveyDialogRating
		{
			public SurveyQuestion Id;
			public int Rating;

			public SurveyDialogRating(SurveyQuestion _id, int _rating)
			{
				this.Id = _id;
				this.Rating = _rating;
			}
		}

		public class SurveyDialogComment
		{
			public SurveyQuestion Id;
			public string Comment;

			public SurveyDialogComment(SurveyQuestion _id, string _comment)
			{
				this.Id = _id;
				this.Comment = _comment;
			}
		}

		/// <summary>
		/// One dialog row, built from a pair of survey questions: the first supplies the rating id
		/// and heading, the second the comment id.
		/// </summary>
		public class SurveyDialogQuestion
		{
			public string Title;
			public string Question;
			public SurveyDialogRating Rating;
			public SurveyDialogComment Comment;

			public SurveyDialogQuestion(string _title, SurveyQuestion _ratingId, SurveyQuestion _commentId, string _question)
			{
				this.Title = _title;
				this.Question = _question;
				this.Rating = new SurveyDialogRating(_ratingId, 0);
				this.Comment = new SurveyDialogComment(_commentId, "");
			}
		}

		public class SurveyDialogInfo
		{
			public Survey mSurvey;
			public string PageTitle;
			public string Title;

			/// <summary>
			/// Copied from FirstLoginTime when the object is created; SetTimeToShow later replaces
			/// it.
			/// </summary>
			public System.DateTime TimeToShow = SurveyDialogManager.FirstLoginTime;
			public string ExpandedURL = "";

			public List<SurveyDialogQuestion> Questions = new List<SurveyDialogQuestion>();

			public SurveyDialogInfo(Survey _survey, string _title)
			{
				this.Title = _title;
				this.mSurvey = _survey;
			}

			/// <summary>
			/// Parses "h_m" or "d_h_m" and sets TimeToShow to FirstLoginTime plus that span, or to
			/// the stored dismiss time if that is later. Parts that fail to parse count as 0, and
			/// strings with any other number of parts give a zero span. Hours are clamped to 0 to
			/// 23 and minutes to 0 to 59, while days are not clamped. Example: "1_30_90" gives 1
			/// day, 23 hours and 59 minutes.
			/// </summary>
			public void SetTimeToShow(string _time)
			{
				TimeSpan timespan;
				timespan = new TimeSpan();

				int days = 0, hours = 0, mins = 0;

				string[] args = _time.Split(new char[] { '_' });
				if (args.Length == 2)
				{
					if (!int.TryParse(args[0], out hours))
					{
						hours = 0;
					}

					if (!int.TryParse(args[1], out mins))
					{
						mins = 0;
					}
				}
				else
				if (args.Length == 3)
				{
					if (!int.TryParse(args[0], out days))
					{
						days = 0;
					}

					if (!int.TryParse(args[1], out hours))
					{
						hours = 0;
					}

					if (!int.TryParse(args[2], out mins))
					{
						mins = 0;
					}
				}

				hours = Math.Min(23, Math.Max(0, hours));
				mins = Math.Min(59, Math.Max(0, mins));
				timespan = new TimeSpan(days, hours, mins, 0);

				string dismissTime = "";
				System.DateTime dismissInvalidated = DateTime.UtcNow;
				System.DateTime dismissedTime;
				// A dismiss time that is missing or fails to parse leaves dismissInvalidated at
				// the current time. That value only wins when the computed show time is already in
				// the past, so such a survey becomes due now either way.
				if (SurveyDialogManager.mDismissTimes.TryGetValue(mSurvey.ID, out dismissTime) && DateTime.TryParse(dismissTime, out dismissedTime))
				{
					dismissInvalidated = dismissedTime;
				}

				TimeToShow = FirstLoginTime + timespan;
				if (dismissInvalidated > TimeToShow)
				{
					TimeToShow = dismissInvalidated;
				}
			}
		}

		/// <summary>
		/// Prefixes for star button style names; the star number 1 to 5 is appended, as in
		/// "survey_rating_filled_3".
		/// </summary>
		private static string STAR_EMPTY = "survey_rating_";
		private static string STAR_FILLED = "survey_rating_filled_";

		private static string RATING_APPLICABLE = "Survey/icon_survey_question.png";
		private static string RATING_NOT_APPLICABLE = "Survey/icon_na_question.png";

		private static string QUESTION_APPLICABLE = "question_applicable";
		private static string QUESTION_NOT_APPLICABLE = "question_not_applicable";


		private static string QUESTION_LABEL_APPLICABLE = "survey_question_category";
		private static string QUESTION_LABEL_NOT_APPLICABLE = "survey_question_not_applicable_category";

		private static string QUESTION_COMMENT_APPLICABLE = "survey_comment";
		private static string QUESTION_COMMENT_NOT_APPLICABLE = "survey_comment_not_applicable";

		private static string AnsweredQuestionStyle = "survey_question_answered";
		private static string UnansweredQuestionStyle = "survey_question_unanswered";

		private static string MORE_SURVEYS_LINK = "http://help.vendor.example/hc/en-us/articles/216757368";
		private static DateTime FirstLoginTime = System.DateTime.UtcNow;
		private static DateTime ProjectLoadTimeOffset = System.DateTime.UtcNow;

		private static Image Star = null;
		private static List<SurveyDialogInfo> mUnshownSurveys = new List<SurveyDialogInfo>();
		private static List<SurveyDialogInfo> mUnansweredSurveys = new List<SurveyDialogInfo>();

		private static List<SolbeTec.User.Notifications.Notification> mNotifications = new List<SolbeTec.User.Notifications.Notification>();
		private static Dictionary<string, string> mDismissTimes = new Dictionary<string, string>();
		private static Window mSurveyDialog = null;
		/// <summary>
		/// Star style names shared by every question row: UpdateButtons writes the committed state
		/// here, and HoverButton snapshots and restores from it. This works only because one row is
		/// hovered at a time.
		/// </summary>
		private static string[] mLastState = { STAR_EMPTY, STAR_EMPTY, STAR_EMPTY, STAR_EMPTY, STAR_EMPTY };

		/// <summary>
		/// Reads the dismiss file synchronously through wait(). Read errors are ignored, so a
		/// missing or empty file leaves the current dictionary in place, and content that fails to
		/// deserialize resets it to empty.
		/// </summary>
		public static void LoadDismissedSurveyData()
		{
			string fullPath = SolbeTec.FileAPI.FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${system_cache_directory}", "Survey", "survey_dismiss.json")));
			string content = null;
			SolbeTec.FileAPI.FileSystem.ReadText(fullPath,
				(object result, object param) =>
				{
					content = (string)result;
				},

				(global::Core.CoreOS.FileAPI.FileError e, string path, object param) => { }
			).wait();

			if (!string.IsNullOrEmpty(content))
			{
				string error;
				mDismissTimes = JsonHelper.Deserialize<Dictionary<string, string>>(content, out error);
				if (mDismissTimes == null)
				{
					mDismissTimes = new Dictionary<string, string>();
				}
			}
		}

		/// <summary>
		/// Pushes every dismiss time and show time due within the next day out to whole days ahead,
		/// one more day for each entry in turn, so the surveys return spread across separate days.
		/// Example: two old dismiss entries and one pending survey get now plus 1, 2 and 3 days.
		/// The result is then written to the dismiss file.
		/// </summary>
		public static void SaveDismissedSurveyData()
		{
			int days = 1;
			foreach (string id in mDismissTimes.Keys.ToList())
			{
				System.DateTime futureMaxDismissTime = System.DateTime.UtcNow + new TimeSpan(1, 0, 0, 0);
				DateTime deadline;
				// A value that fails to parse leaves deadline at DateTime.MinValue, so it always
				// gets rewritten below.
				DateTime.TryParse(mDismissTimes[id], out deadline);
				if (0 > deadline.CompareTo(futureMaxDismissTime))
				{
					System.DateTime dismissWindow = System.DateTime.UtcNow + new TimeSpan(days++, 0, 0, 0);
					mDismissTimes[id] = dismissWindow.ToString();
				}
			}

			// The same SurveyDialogInfo sits in both pending lists, so the show time set in this
			// loop is what the next loop compares.
			foreach (SurveyDialogInfo unshown in mUnshownSurveys)
			{
				System.DateTime futureMaxDismissTime = System.DateTime.UtcNow + new TimeSpan(1, 0, 0, 0);
				if (0 > unshown.TimeToShow.CompareTo(futureMaxDismissTime))
				{
					System.DateTime dismissWindow = System.DateTime.UtcNow + new TimeSpan(days++, 0, 0, 0);
					mDismissTimes[unshown.mSurvey.ID] = dismissWindow.ToString();
					unshown.TimeToShow = dismissWindow;
				}
			}

			foreach (SurveyDialogInfo unanswered in mUnansweredSurveys)
			{
				System.DateTime futureMaxDismissTime = System.DateTime.UtcNow + new TimeSpan(1, 0, 0, 0);
				if (0 > unanswered.TimeToShow.CompareTo(futureMaxDismissTime))
				{
					System.DateTime dismissWindow = System.DateTime.UtcNow + new TimeSpan(days++, 0, 0, 0);
					mDismissTimes[unanswered.mSurvey.ID] = dismissWindow.ToString();
					unanswered.TimeToShow = dismissWindow;
				}
			}

			string surveyFilePath = SolbeTec.FileAPI.FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine("${system_cache_directory}", "Survey", "survey_dismiss.json")));
			string surveyFileContent = null;
			surveyFileContent = JsonHelper.Serialize(mDismissTimes);
			if (!string.IsNullOrEmpty(surveyFileContent))
			{
				SolbeTec.FileAPI.FileSystem.WriteText(surveyFilePath, surveyFileContent, SolbeTec.FileAPI.eFileMode.Create);
			}
		}

		/// <summary>
		/// Runs every IDE tick after a project load. It posts notifications for due surveys and
		/// opens the dialog for the last survey that became due on this tick.
		/// </summary>
		public static void Tick()
		{
			if (mPreferences == null || !mPreferences.Show_Surveys || !IDE.IsProjectLoadingComplete)
			{
				return;
			}

			// && binds tighter than ||, so this passes when Show_Immediately is on and the IDE is
			// not quitting, or when the five-minute delay has passed and the run timers are idle.
			if (!(mPreferences.Show_Immediately && !isQuitting || DateTime.UtcNow > ProjectLoadTimeOffset && IDE.RunTimers.isIdle))
			{
				return;
			}
			
			SurveyDialogInfo showNow = null;
			for (int idx = 0; idx < mUnshownSurveys.Count; idx++)
			{
				SurveyDialogInfo unshown = mUnshownSurveys[idx];
				if (mPreferences.Show_Immediately || DateTime.UtcNow > unshown.TimeToShow)
				{
					SolbeTec.User.Notifications.Notification n = NotificationManager.CreateNotification("Notification_Surveys", unshown.PageTitle, "yy_display_survey", unshown);
					NotificationManager.AddNotification(n);
					mNotifications.Add(n);
					// The item is removed from the list being indexed, so idx is stepped back to
					// avoid skipping the next entry.
					mUnshownSurveys.Remove(unshown);
					idx--;
				}
				else
				{
					unshown = null;
				}

				// Only a survey that was just moved to a notification reaches here non-null, so
				// showNow ends as the last one posted on this pass.
				if (unshown != null)
				{
					showNow = unshown;
				}
			}

			// No new dialog is opened while one is already showing; the survey stays reachable
			// through its notification.
			if (showNow != null && mSurveyDialog == null)
			{
				DisplaySurvey(showNow);
			}
		}

		/// <summary>
		/// Builds the dialog model for a survey that is not done and queues it in both pending
		/// lists. A survey whose ID is already pending is dropped, and its show time is computed
		/// from its custom variables.
		/// </summary>
		public static void AddNewSurvey(Survey _survey)
		{
			if (_survey.Done)
			{
				return;
			}

			SurveyDialogInfo info = new SurveyDialogInfo(_survey, _survey.Title);
			lock (mUnansweredSurveys)
			{
				foreach (SurveyPage page in _survey.Pages)
				{
					info.PageTitle = page.Title;
					// Questions are read in pairs, a rating question then a comment question, so
					// pages with an odd question count are skipped entirely. PageTitle ends as the
					// title of the last page.
					if (0 == page.Questions.Count % 2)
					{
						for (int idx = 0; idx < page.Questions.Count; idx += 2)
						{
							SurveyQuestion id0 = page.Questions[idx];
							SurveyQuestion id1 = page.Questions[idx + 1];

							bool bAlreadyAdded = false;
							foreach (SurveyDialogQuestion dupe in info.Questions)
							{
								// A rating question already added from an earlier page is not
								// added again.
								if (id0 == dupe.Rating.Id)
								{
									bAlreadyAdded = true;
									break;
								}
							}

							if (!bAlreadyAdded)
							{
								info.Questions.Add(new SurveyDialogQuestion(page.Title, id0, id1, id0.Heading));
							}
						}
					}
				}

				bool bAlreadyAvailable = false;
				foreach (SurveyDialogInfo dupe in mUnansweredSurveys)
				{
					if (dupe.mSurvey.ID == _survey.ID)
					{
						bAlreadyAvailable = true;
					}
				}

				if (!bAlreadyAvailable)
				{
					ParseVariables(info, _survey.CustomVariables);

					mUnansweredSurveys.Add(info);
					mUnshownSurveys.Add(info);
				}
			}
		}

		/// <summary>
		/// Colours each question header as answered or unanswered and returns false if any rating
		/// is still 0. Otherwise it sends the answers, clears the matching notification when the
		/// response is accepted, closes the dialog and returns true. ExtractComments must run
		/// first, because the comment text is read from the model and not from the text boxes.
		/// </summary>
		public static bool SubmitAllSurveys()
		{
			StackPanel questions = mSurveyDialog.FindGadget<StackPanel>("QuestionStack", true);
			if (questions == null)
			{
				return false;
			}

			// Despite its name, this stays true only while every question has a nonzero rating; a
			// single unanswered question clears it.
			bool unanswered = true;
			foreach (GUIBase q in questions.StackedGadgets)
			{
				Grid questionHeader = q.FindGadget<Grid>("QuestionHeader", true);
				SurveyDialogQuestion dq = q.Tag as SurveyDialogQuestion;
				if (dq != null)
				{
					if (0 != dq.Rating.Rating)
					{
						questionHeader.StyleName = AnsweredQuestionStyle;
					}
					else
					{
						questionHeader.StyleName = UnansweredQuestionStyle;
						unanswered = false;
					}
				}
			}

			if (!unanswered)
			{
				return false;
			}

			Dictionary<SurveyQuestion, object> answers = new Dictionary<SurveyQuestion, object>();
			SurveyDialogInfo info = questions.Tag as SurveyDialogInfo;
			foreach (SurveyDialogQuestion q in info.Questions)
			{
				// Stars 1 to 5 are sent as 0 to 4, and not applicable (-1) is sent as -1. Example:
				// 3 stars gives 2.
				if (0 < q.Rating.Rating)
				{
					answers.Add(q.Rating.Id, q.Rating.Rating - 1);
				}
				else
				{
					answers.Add(q.Rating.Id, -1);
				}
				answers.Add(q.Comment.Id, q.Comment.Comment);
			}


			if (IDE.SurveyManager.Response(info.mSurvey, answers))
			{
				foreach (Notification n in mNotifications)
				{
					SurveyDialogInfo i = n.param[0] as SurveyDialogInfo;
					if (info.mSurvey == i.mSurvey)
					{
						NotificationManager.DismissNotification(n, true);
						mNotifications.Remove(n);
						// The break leaves the foreach right after removing from the list it
						// enumerates, and each survey has at most one notification to clear.
						break;
					}
				}
			}

			mSurveyDialog.Close(eWindowCloseReason.Cancel);
			return true;
		}

		/// <summary>
		/// Applies the survey's custom variables, matching keys case-insensitively. SHOWTIME sets
		/// the show delay (default "00_00_00", no delay), EXPANDED sets the follow-up link suffix,
		/// and Q1 and Q2 rename the first and second rows, which must exist.
		/// </summary>
		private static void ParseVariables(SurveyDialogInfo _info, Dictionary<string, object> _variables)
		{
			string showTime = "00_00_00";
			string moreSurveys = "";

			foreach (string key in _variables.Keys)
			{
				if (key.ToUpper() == "SHOWTIME")
				{
					showTime = _variables[key] as string;
				}

				if (key.ToUpper() == "EXPANDED")
				{
					moreSurveys = _variables[key] as string;
				}

				if (key.ToUpper() == "Q1")
				{
					_info.Questions[0].Title = _variables[key] as string;
				}

				if (key.ToUpper() == "Q2")
				{
					_info.Questions[1].Title = _variables[key] as string;
				}
			}

			if (!string.IsNullOrEmpty(moreSurveys))
			{
				_info.ExpandedURL = "https://www.surveymonkey.co.uk/r/" + moreSurveys;
			}

			_info.SetTimeToShow(showTime);
		}

		/// <summary>
		/// Builds the dialog window and wires its buttons to the given survey. Both the close path
		/// and the submit paths call ExtractComments first so typed text reaches the model.
		/// </summary>
		public static void CreateDialog(SurveyDialogInfo _survey)
		{
			var grid = SolbeTec.GUI.Layout.LayoutManager.CreateLayout("SurveyDialog");
			mSurveyDialog = grid[0] as Window;
			SolbeTec.IDE.WindowManager.AddWindow(mSurveyDialog, false, true, DesktopManager.PrimaryDesktop);

			List<GUIBase> closeList = new List<GUIBase>();
			mSurveyDialog.FindGadgets(typeof(CloseButton), closeList, true, false);
			// The first CloseButton found in the layout is taken as the dismiss button.
			CloseButton closeSurvey = closeList[0] as CloseButton;

			Button submit = mSurveyDialog.FindGadget<Button>("SubmitAllButton", true);
			Button expanded = mSurveyDialog.FindGadget<Button>("Expanded", true);

			if (closeSurvey != null)
			{
				closeSurvey.OnButtonClick += () =>
				{
					ExtractComments();
					DismissSurvey(_survey);

					IDE.Analytics.Send("survey_dismissed", new string[] { "survey_id", _survey.mSurvey.ID });
				};
			}

			if (submit != null)
			{
				submit.OnButtonClick += () =>
				{
					ExtractComments();
					if (SubmitAllSurveys())
					{
						IDE.Analytics.Send("survey_submitted", new string[] { "survey_id", _survey.mSurvey.ID });
					}
				};
			}

			if (expanded != null)
			{
				expanded.OnButtonClick += () =>
				{
					string link = MORE_SURVEYS_LINK;
					if (!string.IsNullOrEmpty(_survey.ExpandedURL))
					{
						link = _survey.ExpandedURL;
					}

					ExtractComments();
					// The follow-up link opens only when submission succeeds, which means every
					// question has a rating.
					if (SubmitAllSurveys())
					{
						System.Diagnostics.Process.Start(link);
						IDE.Analytics.Send("survey_submitted_and_extra_feedback", new string[] { "survey_id", _survey.mSurvey.ID });
					}
				};
			}

			// Clearing the field on destroy lets Tick and DisplaySurvey open a new dialog, and
			// dismiss data is saved every time the window goes away.
			mSurveyDialog.OnDestroyed += (GUIBase _loop) =>
			{
				SaveDismissedSurveyData();
				mSurveyDialog = null;
			};
		}

		/// <summary>
		/// Does nothing when no surveys are pending. If a dialog is open, this method is queued to
		/// run again once that dialog is destroyed, and the dialog is closed.
		/// </summary>
		public static void DisplaySurvey(SurveyDialogInfo _survey)
		{
			if (mUnansweredSurveys.Count == 0)
			{
				return;
			}

			if (mSurveyDialog != null)
			{
				mSurveyDialog.OnDestroyed += (GUIBase _loop) =>
				{
					DisplaySurvey(_survey);
				};
				mSurveyDialog.Close(eWindowCloseReason.Cancel);
			}
			
			// Creates a dialog here only if none is open by this point.
			if (mSurveyDialog == null)
			{
				CreateDialog(_survey);
				UpdateSurveyDialog(_survey);

				SolbeTec.IDE.WindowManager.SetActiveGadget(mSurveyDialog, true, false, false);
				SolbeTec.IDE.WindowManager.PanToGadget(mSurveyDialog);
			}
		}

		/// <summary>
		/// Postpones the survey for one day, then closes the dialog and saves. Closing fires
		/// OnDestroyed, which saves again and clears mSurveyDialog.
		/// </summary>
		private static void DismissSurvey(SurveyDialogInfo _info)
		{
			System.DateTime dismissWindow = System.DateTime.UtcNow + new TimeSpan(1, 0, 0, 0);
			mDismissTimes[_info.mSurvey.ID] = dismissWindow.ToString();

			mSurveyDialog.Close(eWindowCloseReason.Cancel);
			SaveDismissedSurveyData();
		}

		/// <summary>
		/// Tags the stack with the survey so SubmitAllSurveys can find it, rebuilds one row per
		/// question, and sizes the window to MinHeight times the row count. Example: three rows
		/// give three times the minimum height.
		/// </summary>
		private static void UpdateSurveyDialog(SurveyDialogInfo _info)
		{
			if (mSurveyDialog == null)
			{
				return;
			}

			StackPanel questions = mSurveyDialog.FindGadget<StackPanel>("QuestionStack", true);
			if (questions == null)
			{
				return;
			}

			questions.Tag = _info;
			questions.RemoveStackedGadgets();
			foreach (SurveyDialogQuestion q in _info.Questions)
			{
				questions.AddChildGadget(CreateQuestionDialog(q, questions), -1);
			}

			mSurveyDialog.Height = mSurveyDialog.MinHeight.WithValue(mSurveyDialog.MinHeight.value * questions.StackedGadgets.Count);
			questions.StackedGadgets.Last().MarginBottom = questions.StackedGadgets.Last().MarginBottom.WithValue(0f);
		}

		/// <summary>
		/// Copies each row's comment text into its SurveyDialogQuestion, which SubmitAllSurveys and
		/// a later row rebuild read back. Grids without a comment box or a question tag are passed
		/// over.
		/// </summary>
		private static void ExtractComments()
		{
			StackPanel questions = mSurveyDialog.FindGadget<StackPanel>("QuestionStack", true);
			if (questions == null)
			{
				return;
			}

			List<GUIBase> questionList = new List<GUIBase>();
			questions.FindGadgets(typeof(Grid), questionList, true, false);

			foreach (GUIBase g in questionList)
			{
				MultiLineTextBox comment = g.FindGadget<MultiLineTextBox>("CommentBox", true);
				if (comment != null)
				{
					SurveyDialogQuestion q = g.Tag as SurveyDialogQuestion;
					if (q != null)
					{
						q.Comment.Comment = comment.Text;
					}
				}
			}
		}

		private static GUIBase CreateQuestionDialog(SurveyDialogQuestion _info, StackPanel _stack)
		{
			var grid = SolbeTec.GUI.Layout.LayoutManager.CreateLayout("QuestionDialog");
			Grid dialog = grid[0] as Grid;
			Label questionLabel = dialog.FindGadget<Label>("QuestionInfo1", true);
			Label qTitle = dialog.FindGadget<Label>("Question", true);
			MultiLineTextBox comment = dialog.FindGadget<MultiLineTextBox>("CommentBox", true);

			// Rating_0 is the not-applicable toggle and Rating_1 to Rating_5 are the stars, so
			// each index here matches its star count.
			Button[] stars = { dialog.FindGadget<Button>("Rating_0", true),
							   dialog.FindGadget<Button>("Rating_1", true),
							   dialog.FindGadget<Button>("Rating_2", true),
							   dialog.FindGadget<Button>("Rating_3", true),
							   dialog.FindGadget<Button>("Rating_4", true),
							   dialog.FindGadget<Button>("Rating_5", true)
							 };

			Grid commentGrid = dialog.FindGadget<Grid>("CommentGrid", true);
			dialog.Tag = _info;

			qTitle.Caption = _info.Title;
			questionLabel.Caption = _info.Question;

			stars[0].OnButtonClick += () =>
			{
				UpdateButtons(dialog, -1);
			};

			stars[0].OnEnter += (float _mousex, float _mousey, eMouseButtons _buttons) =>
			{
				HoverButton(dialog, 0, true);
			};

			stars[0].OnLeave += (float _mousex, float _mousey, eMouseButtons _buttons) =>
			{
				HoverButton(dialog, 0, false);
			};

			for (int idx = 1; idx < stars.Length; idx++)
			{
				// A per-iteration copy, so each lambda captures its own star index instead of the
				// shared loop variable.
				int _idx = idx;
				stars[idx].OnButtonClick += () =>
				{
					UpdateButtons(dialog, _idx);
				};

				stars[idx].OnEnter += (float _mousex, float _mousey, eMouseButtons _buttons) =>
				{
					HoverButton(dialog, _idx);
				};

				stars[idx].OnLeave += (float _mousex, float _mousey, eMouseButtons _buttons) =>
				{
					HoverButton(dialog, _idx, false);
				};
			}

			// Restores the saved rating and comment when a row is rebuilt for a survey shown
			// before.
			UpdateButtons(dialog, _info.Rating.Rating);
			comment.Text = _info.Comment.Comment;
			return dialog;
		}

		/// <summary>
		/// Commits a rating to the row's question and restyles the row. -1 marks the question not
		/// applicable, dims the comment box and stashes its text in the box's Tag; leaving -1 puts
		/// that text back.
		/// </summary>
		private static void UpdateButtons(Grid _dialog, int _rating)
		{
			SurveyDialogQuestion q = _dialog.Tag as SurveyDialogQuestion;
			StackPanel bar = _dialog.FindGadget<StackPanel>("QuestionBar", true);
			Label label = _dialog.FindGadget<Label>("QuestionInfo1", true);
			MultiLineTextBox comment = _dialog.FindGadget<MultiLineTextBox>("CommentBox", true);

			// Clicking the not-applicable toggle while already not applicable turns it back to
			// unanswered (0).
			if (-1 == _rating && -1 == q.Rating.Rating)
			{
				_rating = 0;
			}

			if (-1 == _rating)
			{
				bar.StyleName = QUESTION_NOT_APPLICABLE;
				label.StyleName = QUESTION_LABEL_NOT_APPLICABLE;
				comment.StyleName = QUESTION_COMMENT_NOT_APPLICABLE;

				Button b = _dialog.FindGadget<Button>("Rating_0", true);
				if (b != null)
				{
					b.Icon = RATING_NOT_APPLICABLE;
				}

				if (comment != null)
				{
					comment.Deactivated = true;
					comment.ReadOnly = true;
					comment.Tag = comment.Text;
					comment.Text = "";
				}
			}
			else
			{
				bar.StyleName = QUESTION_APPLICABLE;
				label.StyleName = QUESTION_LABEL_APPLICABLE;
				comment.StyleName = QUESTION_COMMENT_APPLICABLE;

				Button b = _dialog.FindGadget<Button>("Rating_0", true);
				if (b != null)
				{
					b.Icon = RATING_APPLICABLE;
				}

				if (comment != null)
				{
					comment.Deactivated = false;
					comment.ReadOnly = false;
					if (-1 == q.Rating.Rating)
					{
						comment.Text = (string)comment.Tag;
					}
				}
			}

			q.Rating.Rating = _rating;
			for (int idx = 0; idx < mLastState.Length; idx++)
			{
				mLastState[idx] = STAR_EMPTY + (idx + 1).ToString();
			}

			// Fills the committed stars. Example: rating 3 gives filled styles for stars 1 to 3
			// and empty styles for 4 and 5; ratings of 0 and -1 leave all five empty.
			for (int idx = _rating - 1; idx >= 0; idx--)
			{
				mLastState[idx] = STAR_FILLED + (idx + 1).ToString();
			}

			// A leave over star 5 gives max(rating, 5) = 5, so all five star buttons take the
			// styles just built in mLastState.
			HoverButton(_dialog, 5, false);
		}

		/// <summary>
		/// Shows hover previews. On enter it snapshots the current star styles into mLastState,
		/// then fills stars up to the higher of the committed and hovered ratings. On leave it
		/// restores that many styles from mLastState. Example: committed 2 and hovering star 4
		/// fills stars 1 to 4.
		/// </summary>
		private static void HoverButton(Grid _dialog, int _rating, bool _onEnter = true) 
		{
			int rating = Math.Max((_dialog.Tag as SurveyDialogQuestion).Rating.Rating, _rating);
			Button[] stars = { _dialog.FindGadget<Button>("Rating_1", true),
							   _dialog.FindGadget<Button>("Rating_2", true),
							   _dialog.FindGadget<Button>("Rating_3", true),
							   _dialog.FindGadget<Button>("Rating_4", true),
							   _dialog.FindGadget<Button>("Rating_5", true)
							 };

			if (_onEnter)
			{
				for (int idx = 0; idx < stars.Length; idx++)
				{
					mLastState[idx] = stars[idx].StyleName;
				}

				for (int idx = rating - 1; idx >= 0; idx--)
				{
					stars[idx].StyleName = STAR_FILLED + (idx + 1).ToString();
				}
			}
			else
			{
				for (int idx = rating - 1; idx >= 0; idx--)
				{
					stars[idx].StyleName = mLastState[idx];
				}
			}
		}

		/// <summary>
		/// Clears the quitting flag so the show-immediately path in Tick works again after an exit
		/// or restart is cancelled.
		/// </summary>
		public static void CloseCancelled()
		{
			isQuitting = false;
		}

		public static void RequestExitIDE()
		{
			isQuitting = true;
		}

		public static void RequestRestartIDE()
		{
			isQuitting = true;
		}
		
	}
}
