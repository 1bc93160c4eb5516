using System.Windows;
using SolbeTec.GUI;

namespace SolbeTec.User.Survey;

// represents the questions and types
public enum eSurveyQuestionType
{
    /// <summary>
    /// Unknown is the default value of zero, so a question whose kind was never set falls here
    /// rather than into Comment or Rating.
    /// </summary>
    Unknown,
    Comment,
    Rating
}
