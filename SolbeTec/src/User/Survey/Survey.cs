/*
 * Builds a survey from a parsed JSON dictionary, reading id, title and custom_variables and
 * turning each entry of pages into a SurveyPage.
 */
using System.Collections;
using System.Collections.Generic;

namespace SolbeTec.User.Survey
{
	public class Survey
	{
		public string ID { get; private set; }
		public string Title { get; private set; }
		public bool Done { get; set; }
		public List<SurveyPage> Pages { get; private set; }
		public Dictionary<string, object> CustomVariables { get; private set; }

		public Survey(Dictionary<string, object> _json)
		{
			ID = _json["id"].ToString();
			Title = _json["title"].ToString();
			Pages = new List<SurveyPage>();
			Done = false;
			CustomVariables = _json["custom_variables"] as Dictionary<string, object>;

			// A pages value that is not an ArrayList leaves Pages empty; an element that is not a
			// Dictionary makes the foreach cast throw.
			ArrayList pages = _json["pages"] as ArrayList;
			if (pages != null)
			{
				foreach (Dictionary<string, object> page in pages)
				{
					Pages.Add(new SurveyPage(page));
				}
			}
		}
	}
}
