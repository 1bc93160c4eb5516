/*
 * Turns parsed survey JSON, given as nested Dictionary and ArrayList objects, into page, question,
 * row and answer objects. A page reads its id, title and list of questions, and each question
 * reads its fields according to its "family" value. Matrix questions become rating questions in
 * which every row offers the same set of choice ids. Open-ended questions become comment
 * questions. An unknown or missing family leaves the question at its defaults and writes a
 * developer log line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.User.Survey;

public class SurveyPage
{
    public string ID
    {
        get; 
        private set;
    }
    
    public string Title
    {
        get; 
        private set;
    }
    
    public List<SurveyQuestion> Questions
    {
        get; 
        private set;
    }

    internal SurveyPage(Dictionary<string, object> _json)
    {
        // The id and title keys must be present, since the dictionary indexer throws on a missing
        // key. A questions value that is not a list leaves Questions empty.
        ID = _json["id"].ToString();
        Title = _json["title"].ToString();
        Questions = new List<SurveyQuestion>();
        
        if (_json["questions"] is ArrayList questions)
        {
            // Each element must be a dictionary; the foreach cast throws otherwise.
            foreach (Dictionary<string,object> q in questions)
            {
                Questions.Add(new SurveyQuestion(q));
            }
        }
    }
}

public class SurveyQuestion
{
    public string ID
    {
        get; 
        private set;
    }
    
    public string Heading
    {
        get; 
        private set;
    }
    
    public eSurveyQuestionType Type
    {
        get; 
        private set;
    }
    
    public List<SurveyRow> AnswerRows
    {
        get; 
        private set;
    }
    
    public string Comment
    {
        get; 
        private set;
    }

    /// <summary>
    /// Returns the heading of the first entry, or "Unknown" if the list is null or empty or its
    /// first entry is not a dictionary.
    /// </summary>
    private string GetHeading(ArrayList _array)
    {
        var question = "Unknown";
        if (_array != null)
        {
            if (_array.Count > 0)
            {
                var data = _array[0] as Dictionary<string, object>;
                if (data != null)
                {
                    question = data["heading"].ToString();
                }
            }
        }

        return question;
    }

    /// <summary>
    /// Defaults are set first, so a question that matches no family is still usable as Unknown with
    /// no rows.
    /// </summary>
    internal SurveyQuestion(Dictionary<string, object> _json)
    {
        Type = eSurveyQuestionType.Unknown;
        Heading = "Unknown";
        ID = String.Empty;
        AnswerRows = new List<SurveyRow>();
        
        if (_json.ContainsKey("family"))
        {
            switch (_json["family"].ToString())
            {
                case "matrix":
                {
                    ID = _json["id"].ToString();
                    Heading = GetHeading(_json["headings"] as ArrayList);
                    Type = eSurveyQuestionType.Rating;
                    
                    if (_json["answers"] is Dictionary<string, object> answers)
                    {
                        // Choice ids are collected once and shared. With choices a, b and c and
                        // two rows, each row gets three answers.
                        var ids = new List<string>();
                        
                        if (answers["choices"] is ArrayList choices)
                        {
                            foreach (Dictionary<string, object> choice in choices)
                            {
                                // Choices without an id are skipped instead of failing.
                                if(choice.ContainsKey("id"))
                                {
                                    ids.Add(choice["id"].ToString());
                                }
                            }
                        }

                        if (answers["rows"] is ArrayList rows)
                        {
                            foreach (Dictionary<string,object> row in rows)
                            {
                                AnswerRows.Add(new SurveyRow(row["id"].ToString(), row["text"].ToString(), ids));
                            }
                        }
                    }
                    else
                    {
                        Log.WriteLine(eLog.Developer,"SurveyQuestion :: No answers found");
                    }
                    break;
                }
                
                case "open_ended":
                {
                    ID = _json["id"].ToString();
                    Heading = GetHeading(_json["headings"] as ArrayList);
                    Type = eSurveyQuestionType.Comment;
                    break;
                }
                
                default:
                {
                    Log.WriteLine(eLog.Developer,"SurveyQuestion :: unkown question family \"{0}\"", _json["family"].ToString());
                    break;
                }
            }
        }
        else
        {
            Log.WriteLine(eLog.Developer,"SurveyQuestion :: Invalid JSON");
        }
    }
}

public class SurveyRow
{
    public string ID
    {
        get; 
        private set;
    }

    public string Title
    {
        get;
        private set;
    }
    
    public List<SurveyAnswer> AnswerIds
    {
        get; 
        private set;
    }

    /// <summary>
    /// Creates one SurveyAnswer per given id, keeping their order.
    /// </summary>
    internal SurveyRow(string _id, string _title, List<string> _answerIds)
    {
        ID = _id;
        Title = _title;
        AnswerIds = new List<SurveyAnswer>();
        
        foreach (string answerId in _answerIds)
        {
            AnswerIds.Add(new SurveyAnswer(answerId));
        }
    }
}
