using System;

namespace SolbeTec.GoTo
{
    /// <summary>
    /// base class for a generic goto search result. We don't want to persist any massive data structures in here
    /// </summary>
    public class GoToResult
    {
        public IGoToDriver Driver
        {
            get;
            protected set;
        }

        public float SimilarityScore
        {
            get;
            protected set;
        }

        public DateTime LastUsed
        {
            get;
            protected set;
        }

        public string Category
        {
            get;
            protected set;
        }

        public string Name
        {
            get;
            protected set;
        }

        /// <summary>
        /// Note the argument order: lastused comes before score, unlike the property order.
        /// </summary>
        public GoToResult( IGoToDriver _driver, DateTime _lastused ,float _score, string _name, string _category )
        {
            Driver = _driver;
            SimilarityScore = _score;
            LastUsed = _lastused;

            Name = _name;
            Category = _category;
        }
    }
}
