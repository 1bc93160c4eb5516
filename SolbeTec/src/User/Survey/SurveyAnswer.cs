/*
 * Holds a survey answer's ID, creatable only within this assembly.
 */
namespace SolbeTec.User.Survey
{
    public class SurveyAnswer
    {
        public string ID { get; private set; }

        internal SurveyAnswer(string _id)
        {
            ID = _id;
        }
    }
}
