/*
 * Walks a parsed GML syntax tree while registered analysers keep one state per control-flow path,
 * tracking which expression each variable last received and per-path offender, consistency and
 * counter values. Each control construct (if, loops, switch, try, ternaries and short-circuit
 * operators) issues the same EnterScope, NewScopeBranch, BreakScopeBranch and ExitScope calls on
 * every registered analyser. Each alternative path therefore works on its own state copy, and
 * paths are merged back into one state when the scope closes. GmlConstantValue folds literal
 * conditions, so paths that provably never run are marked discarded and left out of merges.
 * Subclasses register analysers and read merged results in the AnalyserInit and AnalyserResult
 * hooks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Templates;

namespace DalroMex.Feather.GML.Parser.Visitors
{
    /// <summary>
    /// Only subclasses can construct it. With no analyser registered, every analyser call below is
    /// skipped through the null-conditional on AnalyserList and variableAnalyser, and the visit
    /// reduces to a plain tree walk that still expands macros.
    /// </summary>
    public class LintRuleVisitor : ContextualVisitor
    {
        // Link between analysers that track variables
        private VarAnalyser variableAnalyser;

        // Stack used to avoid analysing the same macro recursively
        private Stack<string> macroStack;

        // List containing all analysers
        protected List<Analyser> AnalyserList { get; private set; }

        /// <summary>
        /// The analyser list starts null and is only allocated when a subclass first asks for an
        /// analyser. The macro stack starts empty and is only non-empty while a macro body is being
        /// visited.
        /// </summary>
        protected LintRuleVisitor(ResourceContext context) : base(context)
        {
            variableAnalyser = null;
            AnalyserList = null;
            macroStack = new Stack<string>();
        }


        /// <summary>
        /// Every call creates and registers a fresh StateAnalyser, so a subclass can hold several
        /// independent ones. Each receives the same scope events as all other registered analysers
        /// from then on.
        /// </summary>
        protected StateAnalyser AddStateAnalyser()
        {
            if (AnalyserList == null)
            {
                AnalyserList = new List<Analyser>();
            }
            StateAnalyser ret = new StateAnalyser();
            // Registration order is the order in which ForEach delivers scope events to analysers
            // during the walk.
            AnalyserList.Add(ret);
            return ret;
        }

        /// <summary>
        /// Unlike AddStateAnalyser, this creates at most one VarAnalyser per visitor: the first
        /// call creates and registers it, and later calls return the same instance. Assignment,
        /// var, compound-assignment and macro visits only feed it once it exists.
        /// </summary>
        protected VarAnalyser GetVariableAnalyser()
        {
            if (variableAnalyser == null)
            {
                variableAnalyser = new VarAnalyser();
                if (AnalyserList == null)
                {
                    AnalyserList = new List<Analyser>();
                }
                AnalyserList.Add(variableAnalyser);
            }
            return variableAnalyser;
        }

        #region Extensions
        /// <summary>
        /// Hook called at the start of each analysed script or root function. For a root function
        /// it runs after the analysers have entered their scopes; for a script expression it runs
        /// before.
        /// </summary>
        protected virtual void AnalyserInit()
        {
        }
        /// <summary>
        /// Hook called once the outermost scope of a script or root function has been merged. At
        /// that point the getters such as Offender, Inconsistent or the accumulator bounds reflect
        /// every path that reached the end, including returns, exits and throws.
        /// </summary>
        protected virtual void AnalyserResult()
        {
        }
        #endregion


        #region Analyser Framework
        /// Base class for analysers that analyse a particular scope at a time. Analysers of the same run
        /// (eg. VarAnalyser and StateAnalyser) should apply changes to their state at the same time for
        /// entering/exiting scopes, and for beginning a new branch.
        protected abstract class Analyser
        {

            /// Base class to keep track of analyser states for nested scopes. Should have a CopyState that
            /// copies to a new instance, and a MergeInto that would merge into a given target instance.
            public abstract class AnalyserState
            {
                /// If branch code should be completely omitted from being analysed or may affect the state.
                public bool DiscardBranch { get; set; }

                /// Create a copy of this state, applying it into a new branch.
                public abstract AnalyserState CopyState();

                /// Merge this state into a different 'target' state.
                public abstract void MergeIntoState(AnalyserState target);
            }

            // State for the whole analyser
            private AnalyserState initialState;

            // States for before/while analysing code
            private AnalyserState currentState, previousState;

            // List of states before entering scopeless contexts such as loops and if-statements
            private Stack<AnalyserState> otherPreviousStates;

            // Branches previously merged into current
            private List<AnalyserState> stateBranches;

            // Previous list of branches
            private Stack<List<AnalyserState>> previousStateBranches;

            // States for when code in a loop breaks
            private Stack<List<AnalyserState>> loopStates;

            // States for when code in a script breaks
            private Stack<List<AnalyserState>> scriptStates;

            // Create a new instance
            public Analyser(AnalyserState state)
            {
                // The initial state is kept untouched as the template for non-inheriting scopes.
                // previousState always holds the state at the point the current scope was entered,
                // which NewScopeBranch copies for each alternative path.
                initialState = state;
                previousState = initialState;
                // Working on a copy keeps changes made outside any scope from altering the
                // template.
                currentState = previousState.CopyState();
                // These stacks mirror scope nesting: EnterScope pushes onto otherPreviousStates
                // and previousStateBranches, and ExitScope pops them in the same order.
                otherPreviousStates = new Stack<AnalyserState>();
                stateBranches = new List<AnalyserState>();
                // loopStates and scriptStates hold references to the branch lists of enclosing
                // loop or script scopes. This lets break-like statements deep inside nested scopes
                // add their state straight into the list that the loop or script scope will merge.
                loopStates = new Stack<List<AnalyserState>>();
                scriptStates = new Stack<List<AnalyserState>>();
                previousStateBranches = new Stack<List<AnalyserState>>();
            }

            // The current state
            protected AnalyserState State => currentState;

            // If branch should be discarded
            public bool DiscardBranch
            {
                // Setting this before visiting a path marks the whole path as unreachable, and
                // ExitScope then leaves that path out of the merge.
                get => currentState.DiscardBranch;
                set => currentState.DiscardBranch = value;
            }


            /// Copy the current state, and apply the copy as the current state afterwards.
            public void EnterScope(bool inherit = true)
            {
                // Saving the enclosing previousState lets nested scopes each remember their own
                // entry point; ExitScope restores it when this scope closes.
                otherPreviousStates.Push(previousState);
                // The state at scope entry becomes the base from which NewScopeBranch starts every
                // further alternative path.
                previousState = currentState;
                if (inherit)
                {
                    currentState = previousState.CopyState();
                }
                else
                {
                    // A non-inheriting scope starts from a fresh copy of the analyser's initial
                    // state, so nothing recorded by enclosing code is visible inside it.
                    currentState = initialState.CopyState();
                }

                // Branch lists are per scope: the enclosing scope's collected branches are parked
                // here and restored on exit, so inner paths never mix with outer ones.
                previousStateBranches.Push(stateBranches);
                stateBranches = new List<AnalyserState>();
            }

            /// Copy the current state to branches to be merged later, dereivative of before-branch state.
            public void NewScopeBranch()
            {
                // Example for an if/else: after the then-part, the current state A is stored and
                // the else-part restarts from a copy of the pre-if state S0. For an if without
                // else, the restarted copy stays equal to S0 and stands for the path that skipped
                // the body.
                stateBranches.Add(currentState);
                currentState = previousState.CopyState();
            }

            /// Copy the current state to branches to be merged later, clear state of all statements after
            /// this point.
            public void BreakScopeBranch(bool @return = false)
            {
                // A return, exit or throw records into the nearest script-level list, and a break
                // or continue into the nearest loop-level list. These are the same list objects
                // EnterScope created, so the recorded state joins that scope's merge.
                var breakStates = @return ? scriptStates : loopStates;
                // With no enclosing loop or script, the state is not recorded anywhere and the
                // path simply ends as discarded.
                if (breakStates.Count > 0)
                {
                    // A copy is stored because the live state is marked discarded on the next line
                    // and may keep being changed by code visited later.
                    breakStates.Peek().Add(currentState.CopyState());
                }
                // Statements after a break or return are still visited, but their changes fall on
                // a discarded state that the merge ignores.
                currentState.DiscardBranch = true;
            }

            /// Merge all branch states into a single state, unless silent. Restore previous state.
            public void ExitScope(bool silent = false)
            {
                // A silent exit throws away everything done inside the scope and returns to the
                // state at entry; the collected branches are dropped with it.
                if (silent)
                {
                    currentState = previousState;
                }
                else
                {
                    // Merge all branches
                    stateBranches.Add(currentState);
                    // The first reachable branch is copied as the merge base and every later
                    // reachable branch is merged into it. The order of branches in the list
                    // therefore decides which branch supplies values that MergeIntoState only
                    // fills when missing, such as the offender.
                    currentState = null;
                    for (int i = 0; i < stateBranches.Count; i++)
                    {
                        AnalyserState branch = stateBranches[i];
                        // Discarded branches, such as a then-part behind a constant false
                        // condition or code after a return, add nothing to the merged state.
                        if (branch.DiscardBranch)
                        {
                            continue;
                        }

                        if (currentState == null)
                        {
                            currentState = branch.CopyState();
                        }
                        else
                        {
                            branch.MergeIntoState(currentState);
                        }
                    }

                    // If no state was created, all branches were discarded
                    // Copy the previous state into the current state, and mark current state as discarded
                    if (currentState == null)
                    {
                        // The entry state object itself is reused and flagged, so the enclosing
                        // scope continues in a discarded state, for example when both arms of an
                        // if/else end in return.
                        currentState = previousState;
                        currentState.DiscardBranch = true;
                    }
                }

                // Restore previous state
                if (otherPreviousStates.Count > 0)
                {
                    // Pairs with the push in EnterScope; with an empty stack, previousState is
                    // left as it is.
                    previousState = otherPreviousStates.Pop();
                }

                // Restore previous branches
                if (previousStateBranches.Count > 0)
                {
                    // With no saved list, the current list is only emptied instead of replaced.
                    stateBranches = previousStateBranches.Pop();
                }
                else
                {
                    stateBranches.Clear();
                }
            }

            /// Enter loop state
            public void PushLoopState()
            {
                // The visitor calls this right after EnterScope, so the pushed reference is the
                // loop scope's own branch list. Break and continue states are then merged when
                // that scope exits, and PopLoopState is called before that ExitScope.
                loopStates.Push(stateBranches);
            }

            /// Leave loop state
            public void PopLoopState()
            {
                // Only the reference is dropped; the branch list itself stays in place and is
                // merged by the following ExitScope.
                if (loopStates.Count > 0)
                {
                    loopStates.Pop();
                }
            }

            /// Enter script state
            public void PushScriptState()
            {
                // Works like PushLoopState, but collects states from return, exit and throw, which
                // leave the whole script rather than one loop.
                scriptStates.Push(stateBranches);
            }

            /// Exit script state
            public void PopScriptState()
            {
                if (scriptStates.Count > 0)
                {
                    scriptStates.Pop();
                }
            }
        }

        // Analyser that checks if all branches end with a certain value
        protected sealed class StateAnalyser : Analyser
        {
            /// <summary>
            /// Per-path state made of an optional offender, a flag telling whether merged paths
            /// disagreed, and an accMin..accMax range for a counter that paths may have changed by
            /// different amounts.
            /// </summary>
            private sealed class StateAnalyserState : AnalyserState 
            {
                public OffenderData offender;
                public bool inconsistentBranches;

                /// <summary>
                /// Both bounds move together on AddAccumulator and only separate when paths with
                /// different totals are merged.
                /// </summary>
                public int accMin, accMax;

                public StateAnalyserState()
                {
                    offender = null;
                    inconsistentBranches = false;
                    accMin = 0;
                    accMax = 0;
                }

                /// <summary>
                /// The offender is copied by reference, so branches share the same OffenderData
                /// object until one of them assigns a new one.
                /// </summary>
                public override AnalyserState CopyState()
                {
                    return new StateAnalyserState()
                    {
                        DiscardBranch = DiscardBranch,
                        offender = offender,
                        inconsistentBranches = inconsistentBranches,
                        accMin = accMin,
                        accMax = accMax
                    };
                }

                /// <summary>
                /// Called by ExitScope with this branch and the merge target. The target keeps its
                /// own offender if it has one and widens its counter range to cover both. Example:
                /// a target at accumulator 1 merged with a branch at 0 yields accMin 0, accMax 1
                /// and inconsistentBranches true.
                /// </summary>
                public override void MergeIntoState(AnalyserState target)
                {
                    // The target is a state of the same analyser, produced by its own CopyState,
                    // so the cast matches.
                    StateAnalyserState o = target as StateAnalyserState;

                    // Determine if inconsistent state(s)
                    if (inconsistentBranches || ((offender == null) != (o.offender == null)) ||
                        accMin != o.accMin ||
                        accMax != o.accMax)
                    {
                        // The flag is only ever set here, never cleared, so once any merge
                        // disagrees on offender presence or counter range, every later merge
                        // result of that path stays inconsistent.
                        o.inconsistentBranches = true;
                    }

                    // Set offender
                    if (o.offender == null)
                    {
                        // The first non-null offender seen in merge order wins.
                        o.offender = offender;
                    }

                    // Update accumulator
                    if (accMin < o.accMin) o.accMin = accMin;
                    // Widening to the union of the ranges means CheckAccumulatorEquals fails
                    // whenever any reachable path ended with a different total.
                    if (accMax > o.accMax) o.accMax = accMax;
                }
            }

            /// <summary>
            /// Marks where a problem was found; when built from an expression, it records that
            /// expression's start token.
            /// </summary>
            public class OffenderData
            {
                public Lexer.Token Token { get; set; }

                public OffenderData(Expression expression)
                {
                    Token = expression.StartToken;
                }

                public OffenderData(Lexer.Token token)
                {
                    Token = token;
                }
            }
            /// <summary>
            /// Starts from an empty state: no offender, consistent, and a counter range of 0 to 0.
            /// </summary>
            public StateAnalyser() : base(new StateAnalyserState()) { }

            /// <summary>
            /// Reads the analyser's current path state, so each getter and setter below acts only
            /// on the path being visited.
            /// </summary>
            private StateAnalyserState State => base.State as StateAnalyserState;

            /// <summary>
            /// Setting it affects only the current path; on merge, the value only surfaces if the
            /// earlier merged branches had none.
            /// </summary>
            public OffenderData Offender { get => State.offender; set => State.offender = value; }
            /// <summary>
            /// True once any merge combined paths that disagreed in offender presence or counter
            /// range.
            /// </summary>
            public bool Inconsistent => State.inconsistentBranches;

            public int AccumulatorMin => State.accMin;
            public int AccumulatorMax => State.accMax;
            /// <summary>
            /// Example: AddAccumulator(1) on a path whose range is 0 to 0 gives 1 to 1; negative
            /// values count down.
            /// </summary>
            public void AddAccumulator(int n)
            {
                var state = State;
                state.accMin += n;
                state.accMax += n;
            }
            /// <summary>
            /// True only if every merged path ended with exactly n. For example, range 1 to 1 with
            /// n = 1 gives true, while range 0 to 1 gives false for any n.
            /// </summary>
            public bool CheckAccumulatorEquals(int n)
            {
                var state = State;
                var min = state.accMin;
                var max = state.accMax;
                return (min == max) && (min == n);
            }
        }

        // Analyser that tracks accessible variables and the expression last assigned to them.
        // Used for analysing whether a macro is const, find arguments for a script, or alike.
        protected sealed class VarAnalyser : Analyser
        {
            /// <summary>
            /// Its state maps variable names to the expression last assigned on the current path.
            /// </summary>
            public VarAnalyser() : base(new VarAnalyserState()) { }

            private VarAnalyserState State => base.State as VarAnalyserState;

            /// <summary>
            /// Assignment form: only an identifier on the left is tracked and other targets such as
            /// accessors are ignored. A name seen here for the first time is recorded with Local
            /// false.
            /// </summary>
            public void SetVar(Expression lhs, Expression rhs)
            {
                State.SetVar(lhs, rhs, false);
            }

            /// <summary>
            /// Declaration form used for var and macros: the name is always recorded with Local
            /// true.
            /// </summary>
            public void SetVar(string name, Expression expression)
            {
                State.SetVar(name, expression, true);
            }

            /// <summary>
            /// Returns null for a null expression, a non-identifier expression, or a name with no
            /// entry on the current path.
            /// </summary>
            public VarData GetValue(Expression expression)
            {
                if (expression == null)
                {
                    return null;
                }

                return State.GetValue(expression);
            }

            public VarData GetValue(string name)
            {
                return State.GetValue(name);
            }

            /// <summary>
            /// Resolves one step only: an identifier with a tracked value is replaced by that
            /// value, and anything else comes back unchanged. A variable declared without a value
            /// also comes back as the identifier itself, because its stored Value is null.
            /// </summary>
            public Expression CheckExpression(Expression expression)
            {
                return GetValue(expression)?.Value ?? expression;
            }

            /// <summary>
            /// Returns the identifier name a variable currently holds, or the given name when the
            /// variable is untracked or holds anything other than a plain identifier.
            /// </summary>
            public string GetConstant(string name)
            {
                return (GetValue(name)?.Value as IdentifierExpression)?.Value ?? name;
            }

            /// <summary>
            /// Answers whether the expression may be the identifier expect. It returns false when
            /// merged paths gave the variable differing values, and true when the resolved value is
            /// not an identifier and so cannot be ruled out. Otherwise it compares token text.
            /// </summary>
            public bool MatchesConstant(Expression expression, string expect)
            {
                var varData = GetValue(expression);
                if (varData != null && varData.Mixed)
                    return false;

                var e = (varData?.Value ?? expression) as IdentifierExpression;
                return e == null || e.Token.Value == expect;
            }

            /// <summary>
            /// Same idea for values: the expression, or its tracked value, is constant-folded and
            /// compared with expect using GML equality. An unfoldable expression counts as a
            /// possible match, while a comparison whose outcome is unknown counts as no match.
            /// </summary>
            public bool MatchesValue(Expression expression, GmlConstantValue expect)
            {
                var varData = GetValue(expression);
                if (varData != null && varData.Mixed)
                    return false;

                // For example, a variable last assigned 2 + 1 folds to 3, which matches expect 3.
                var v = GmlConstantValue.EvaluateExpression(varData?.Value ?? expression);
                if (v != null) {
                    var c = v.Eq(expect);
                    // Eq returns null for unknown comparisons, such as two different symbols, so
                    // those yield false here.
                    return c != null && c.IsTruthy() == true;
                }
                return true;
            }

            /// <summary>
            /// Mixed marks a variable whose value differs between merged paths; Local is set by
            /// SetVar as described there.
            /// </summary>
            public class VarData
            {
                public string Identifier { get; }
                public Expression Value { get; set; }
                public bool Mixed { get; set; }
                public bool Local { get; set; }


                /// <summary>
                /// Each new record starts unmixed; merging never edits a record in place but
                /// replaces it.
                /// </summary>
                public VarData(string ident, Expression expression, bool local = true)
                {
                    Identifier = ident;
                    Value = expression;
                    Mixed = false;
                    Local = local;
                }
            }

            /// <summary>
            /// vars is shallow-copied per branch: each branch gets its own dictionary, while the
            /// VarData records are shared among branches until replaced.
            /// </summary>
            private sealed class VarAnalyserState : AnalyserState
            {
                public Dictionary<string, VarData> vars;

                public VarAnalyserState()
                {
                    vars = new Dictionary<string, VarData>();
                }

                private static string ExpressionAsString(Expression expression)
                {
                    // Only plain identifiers give a name; any other expression yields null, which
                    // SetVar and GetValue treat as untracked.
                    return (expression as IdentifierExpression)?.Value;
                }

                /// Set variable not through an operator (eg. self.foo reqires Varname=self.foo)
                public void SetVar(Expression lhs, Expression rhs, bool local)
                {
                    SetVar(ExpressionAsString(lhs), rhs, local);
                }

                public void SetVar(string name, Expression expression, bool local)
                {
                    if (name == null)
                    {
                        return;
                    }
                    // Example: x = 1 on an unknown x stores Local false, and a second x = 2 then
                    // stores Local true because the name already exists.
                    if (local || vars.ContainsKey(name))
                    {
                        vars[name] = new VarData(name, expression);
                    }
                    else
                    {
                        vars[name] = new VarData(name, expression, false);
                    }
                }

                public VarData GetValue(Expression expression)
                {
                    return GetValue(ExpressionAsString(expression));
                }

                public VarData GetValue(string name)
                {
                    if (name == null)
                    {
                        return null;
                    }
                    if (vars.TryGetValue(name, out var ret))
                    {
                        return ret;
                    }
                    return null;
                }

                public override AnalyserState CopyState()
                {
                    // The new dictionary lets each branch assign variables without affecting its
                    // sibling branches.
                    return new VarAnalyserState()
                    {
                        DiscardBranch = DiscardBranch,
                        vars = new Dictionary<string, VarData>(vars)
                    };
                }

                /// <summary>
                /// Merges this branch's variables into the target. Names only in this branch are
                /// added, and names in both with different values become Mixed. Names only in the
                /// target are left as they are and are not marked Mixed.
                /// </summary>
                public override void MergeIntoState(AnalyserState target)
                {
                    var other = (target as VarAnalyserState).vars;

                    foreach (var data in vars.Values)
                    {
                        if (other.TryGetValue(data.Identifier, out var otherVal))
                        {
                            // Values are compared by reference, so two separate but identical
                            // literal expressions still count as different.
                            if (data.Value != otherVal.Value)
                            {
                                var thisValue = data.Value;
                                var otherValue = otherVal.Value;
                                // The one exception is two identifier expressions with the same
                                // token text, such as both paths assigning the same identifier,
                                // which are treated as equal.
                                if (!(thisValue is IdentifierExpression && otherValue is IdentifierExpression && thisValue.Token.Value == otherValue.Token.Value))
                                {
                                    // The target's value is kept and only flagged Mixed, so
                                    // readers check Mixed before trusting Value, as
                                    // MatchesConstant and MatchesValue do.
                                    other[data.Identifier] = new VarData(otherVal.Identifier, otherVal.Value, otherVal.Local) { Mixed = true };
                                }
                            }
                        }
                        else
                        {
                            // The record object is shared with this branch rather than copied.
                            other.Add(data.Identifier, data);
                        }
                    }
                }
            }
        }
        #endregion


        #region Constants

        /// <summary>
        /// A compile-time value used to fold literal expressions. Every operation returns a new
        /// value, or null when the result cannot be known, and null propagates upward through
        /// EvaluateExpression.
        /// </summary>
        public sealed class GmlConstantValue
        {
            /// <summary>
            /// REAL covers numbers and booleans, STRING covers literal text, and SYMBOL covers an
            /// identifier whose runtime value is unknown but whose name is known.
            /// </summary>
            public enum GmlConstantType
            {
                REAL,
                STRING,
                SYMBOL
            }

            public double RealValue { get; private set; }
            public string StringValue { get; private set; }
            public GmlConstantType ConstType { get; private set; }

            private GmlConstantValue() { }

            public GmlConstantValue(double value)
            {
                RealValue = value;
                ConstType = GmlConstantType.REAL;
            }
            /// <summary>
            /// Booleans are stored as the reals 1 or 0, so results of comparisons feed into
            /// arithmetic and IsTruthy like any number.
            /// </summary>
            public GmlConstantValue(bool value)
            {
                RealValue = value ? 1d : 0d;
                ConstType = GmlConstantType.REAL;
            }
            public GmlConstantValue(string value, bool symb=false)
            {
                StringValue = value;
                ConstType = symb ? GmlConstantType.SYMBOL : GmlConstantType.STRING;
            }

            /// <summary>
            /// Three-valued: a REAL is truthy from 0.5 upward, so 0.4 is false and 0.5 is true. A
            /// SYMBOL gives null because its value is unknown, and a STRING always gives false.
            /// </summary>
            public bool? IsTruthy()
            {
                switch(ConstType)
                {
                    case GmlConstantType.REAL: return RealValue >= 0.5d;
                    case GmlConstantType.SYMBOL: return null;
                    default: return false;
                }
            }

            /// <summary>
            /// Recursively folds literals and operators; any subexpression that cannot be folded
            /// makes the whole result null. Identifiers fold to SYMBOL values, which only the
            /// equality-based operators can use.
            /// </summary>
            public static GmlConstantValue EvaluateExpression(Expression expression)
            {
                if (expression == null)
                {
                    return null;
                }
                if (expression is NumberExpression num)
                {
                    return new GmlConstantValue(num.Value);
                }
                if (expression is BooleanExpression bool_)
                {
                    return new GmlConstantValue(bool_.Value);
                }
                if (expression is IdentifierExpression symb)
                {
                    // Any identifier is kept by name only; for example, noone becomes the symbol
                    // noone, which Visit(WithExpression) checks for.
                    return new GmlConstantValue(symb.Value, true);
                }

                // Binary operator expressions
                if (expression is BinaryOperatorExpression bin)
                {
                    var left = EvaluateExpression(bin.Left);
                    var right = EvaluateExpression(bin.Right);
                    // Both operands are evaluated before either is checked, so a fold needs both
                    // sides known even for short-circuit operators. For example, false && x gives
                    // null because And rejects the symbol x.
                    if (left == null || right == null)
                    {
                        return null;
                    }
                    switch (bin.Operator)
                    {
                        
                        case TokenType.Add: return left.Add(right);
                        case TokenType.Subtract: return left.Sub(right);
                        case TokenType.Multiply: return left.Mul(right);
                        case TokenType.Divide:
                            // Divide covers both / and div, and the token text tells them apart: 7
                            // / 2 gives 3.5, while 7 div 2 gives 3.
                            if (bin.Token.Value == "div")
                                return left.DivInt(right);
                            else
                                return left.Div(right);
                        case TokenType.Modulo: return left.Mod(right);
                        case TokenType.BitLeftShift: return left.BitLShift(right);
                        case TokenType.BitRightShift: return left.BitRShift(right);
                        case TokenType.NullishCoalesce: return left.NullCoalesce(right);
                        case TokenType.BitAnd: return left.BitAnd(right);
                        case TokenType.BitOr: return left.BitOr(right);
                        case TokenType.BitXor: return left.BitXor(right);
                        case TokenType.EqualTo: return left.Eq(right);
                        case TokenType.NotEqualTo: return left.Neq(right);
                        case TokenType.GreaterThan: return left.Gt(right);
                        case TokenType.GreaterThanOrEqual: return left.Geq(right);
                        case TokenType.LesserThan: return left.Lt(right);
                        case TokenType.LesserThanOrEqual: return left.Leq(right);
                        case TokenType.ConditionalAnd: return left.And(right);
                        case TokenType.ConditionalOr: return left.Or(right);
                        // Assignment operators and any other token give an unknown result.
                        default: return null;
                    }
                }


                // Prefix operator expression
                if (expression is PrefixOperatorExpression pre)
                {
                    var right = EvaluateExpression(pre.Right);
                    if (right == null)
                    {
                        return null;
                    }
                    switch (pre.Operation)
                    {
                        // Unary plus returns the operand object itself rather than a copy.
                        case TokenType.Add: return right;
                        case TokenType.Subtract: return right.Sub();
                        // Logical not: for example, !0.3 gives 1 because 0.3 is below 0.5.
                        case TokenType.Not: return right.Neg();
                        case TokenType.BitNot: return right.BitNeg();
                        // Operators that make no sense as prefixes, as well as increment and
                        // decrement, are not folded.
                        case TokenType.Multiply:
                        case TokenType.Divide:
                        case TokenType.Modulo:
                        case TokenType.Increment:
                        case TokenType.Decrement:
                        default: return null;
                    }
                }

                // Post operators
                if (expression is PostfixOperatorExpression post)
                {
                    var left = EvaluateExpression(post.Left);
                    if (left == null)
                    {
                        return null;
                    }

                    // Postfix expressions are never folded, whatever their operand.
                    switch (post.Operation)
                    {
                        case TokenType.Increment:
                        case TokenType.Decrement:
                        default: return null;
                    }
                }
                // Any expression kind not matched above yields null.
                return null;
            }

            /// <summary>
            /// Numbers add and strings concatenate; mixing types, or any symbol, gives null.
            /// </summary>
            public GmlConstantValue Add(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue(RealValue + other.RealValue);
                }
                if (ConstType == GmlConstantType.STRING && other.ConstType == GmlConstantType.STRING)
                {
                    return new GmlConstantValue(StringValue + other.StringValue);
                }
                return null;
            }
            public GmlConstantValue Sub(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue(RealValue - other.RealValue);
                }
                return null;
            }
            /// <summary>
            /// Unary minus; only reals can be negated.
            /// </summary>
            public GmlConstantValue Sub()
            {
                if (ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue(-RealValue);
                }
                return null;
            }
            public GmlConstantValue Mul(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue(RealValue * other.RealValue);
                }
                return null;
            }
            /// <summary>
            /// Integer division truncates toward zero as C# int division does, so -7 div 2 gives
            /// -3. Operands are truncated first, so 5 div 0.5 gives null because the divisor
            /// truncates to 0.
            /// </summary>
            public GmlConstantValue DivInt(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    if (!InsideIntBounds(RealValue) || !InsideIntBounds(other.RealValue))
                    {
                        return null;
                    }
                    if ((int)other.RealValue == 0)
                    {
                        return null;
                    }
                    return new GmlConstantValue((int)RealValue / (int)other.RealValue);
                }
                return null;
            }
            /// <summary>
            /// Plain double division, so dividing by zero yields an infinity or NaN rather than
            /// null.
            /// </summary>
            public GmlConstantValue Div(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue(RealValue / other.RealValue);
                }
                return null;
            }
            /// <summary>
            /// The double remainder takes the sign of the dividend: -7 mod 3 gives -1.
            /// </summary>
            public GmlConstantValue Mod(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue(RealValue % other.RealValue);
                }
                return null;
            }
            /// <summary>
            /// This is logical not, not arithmetic negation: any real below 0.5 becomes 1 and
            /// everything else becomes 0.
            /// </summary>
            public GmlConstantValue Neg()
            {
                if (ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue(RealValue < 0.5);
                }
                return null;
            }

            /// <summary>
            /// GML equality: numbers and strings compare by value, and different concrete types
            /// compare unequal. Symbols give null unless both name the same symbol.
            /// </summary>
            public GmlConstantValue Eq(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue(RealValue == other.RealValue);
                }
                if (ConstType == GmlConstantType.STRING && other.ConstType == GmlConstantType.STRING)
                {
                    return new GmlConstantValue(StringValue == other.StringValue);
                }
                if (ConstType == GmlConstantType.SYMBOL && other.ConstType == GmlConstantType.SYMBOL)
                {
                    // Same symbols are equal unless NaN; different symbols may still hold equal values.
                    if (StringValue == other.StringValue)
                    {
                        // NaN is matched by its symbol name, because NaN never equals itself.
                        return new GmlConstantValue(StringValue != "NaN");
                    }
                    return null;
                }
                if (ConstType == GmlConstantType.SYMBOL || other.ConstType == GmlConstantType.SYMBOL)
                {
                    // Any other type comparison with symbols is unknown (string comparison symbols or errors).
                    return null;
                }
                return new GmlConstantValue(false); // String/number equals comparisons evaluate false as well
            }
            /// <summary>
            /// Unknown equality stays unknown; otherwise the boolean result is flipped through Neg.
            /// </summary>
            public GmlConstantValue Neq(GmlConstantValue other)
            {
                return Eq(other)?.Neg();
            }
            public GmlConstantValue Gt(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue(RealValue > other.RealValue);
                }
                return null;
            }
            /// <summary>
            /// Combines &gt; and == so that operands only comparable for equality still fold. Two
            /// identical symbols give true through Eq, while a number against a string gives false
            /// because Gt is null and Eq is false.
            /// </summary>
            public GmlConstantValue Geq(GmlConstantValue other)
            {
                var r1 = Gt(other);
                var r2 = Eq(other);
                if (r1 == null)
                    return r2;
                else if (r2 == null)
                    return r1;
                // When both results are known, the outcome is true if either holds.
                return r1.Or(r2);
            }
            public GmlConstantValue Lt(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue(RealValue < other.RealValue);
                }
                return null;
            }
            /// <summary>
            /// Mirror of Geq, built from &lt; and ==.
            /// </summary>
            public GmlConstantValue Leq(GmlConstantValue other)
            {
                var r1 = Lt(other);
                var r2 = Eq(other);
                if (r1 == null)
                    return r2;
                else if (r2 == null)
                    return r1;
                return r1.Or(r2);
            }
            /// <summary>
            /// Both operands must be reals, and each is tested against the 0.5 truthiness
            /// threshold; for example, 0.6 &amp;&amp; 2 gives 1.
            /// </summary>
            public GmlConstantValue And(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue((RealValue >= 0.5d) && (other.RealValue >= 0.5d));
                }
                return null;
            }
            public GmlConstantValue Or(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue(RealValue >= 0.5d || (other.RealValue >= 0.5d));
                }
                return null;
            }

            /// <summary>
            /// Operands are truncated to int, and C# masks the shift count to its low five bits, so
            /// 1 &lt;&lt; 33 gives 2.
            /// </summary>
            public GmlConstantValue BitLShift(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    if (!InsideIntBounds(RealValue) || !InsideIntBounds(other.RealValue))
                    {
                        return null;
                    }
                    return new GmlConstantValue((int)RealValue << (int)other.RealValue);
                }
                return null;
            }
            public GmlConstantValue BitRShift(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    if (!InsideIntBounds(RealValue) || !InsideIntBounds(other.RealValue))
                    {
                        return null;
                    }
                    return new GmlConstantValue((int)RealValue >> (int)other.RealValue);
                }
                return null;
            }
            /// <summary>
            /// Folds to a copy of the left value whenever it is a number or string, since such a
            /// value is never the nullish case. A symbol on the left may hold anything at runtime,
            /// so the result is unknown; the right operand is never consulted.
            /// </summary>
            public GmlConstantValue NullCoalesce(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL)
                {
                    return new GmlConstantValue(RealValue);
                }
                if (ConstType == GmlConstantType.STRING)
                {
                    return new GmlConstantValue(StringValue);
                }
                return null;
            }
            public GmlConstantValue BitAnd(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    if (!InsideIntBounds(RealValue) || !InsideIntBounds(other.RealValue))
                    {
                        return null;
                    }
                    return new GmlConstantValue((int)RealValue & (int)other.RealValue);
                }
                return null;
            }
            public GmlConstantValue BitOr(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    if (!InsideIntBounds(RealValue) || !InsideIntBounds(other.RealValue))
                    {
                        return null;
                    }
                    return new GmlConstantValue((int)RealValue | (int)other.RealValue);
                }
                return null;
            }
            public GmlConstantValue BitXor(GmlConstantValue other)
            {
                if (ConstType == GmlConstantType.REAL && other.ConstType == GmlConstantType.REAL)
                {
                    if (!InsideIntBounds(RealValue) || !InsideIntBounds(other.RealValue))
                    {
                        return null;
                    }
                    return new GmlConstantValue((int)RealValue ^ (int)other.RealValue);
                }
                return null;
            }
            /// <summary>
            /// Bitwise complement of the truncated int: ~5 gives -6.
            /// </summary>
            public GmlConstantValue BitNeg()
            {
                if (ConstType == GmlConstantType.REAL)
                {
                    if (!InsideIntBounds(RealValue))
                    {
                        return null;
                    }
                    return new GmlConstantValue(~(int)RealValue);
                }
                return null;
            }


            /// <summary>
            /// The strict bounds exclude int.MinValue and int.MaxValue themselves, and NaN fails
            /// both comparisons, so such values are never cast to int.
            /// </summary>
            private static bool InsideIntBounds(double value)
            {
                return value > int.MinValue && value < int.MaxValue;
            }
        }

        #endregion

        #region Visiting code
        /// <summary>
        /// Only the function that is the context's root is analysed; any other function expression
        /// met during the walk returns without its body being visited.
        /// </summary>
        public override int Visit(FunctionExpression expression)
        {
            if (Context.RootExpression == expression)
            {
                // The first, non-inheriting scope gives a fresh baseline from the analysers'
                // initial state. The second scope is the one the body runs in, and its branch list
                // collects return, exit and throw states through PushScriptState.
                AnalyserList?.ForEach((Analyser x) => {
                    x.EnterScope(false); // base event analysis
                    x.EnterScope(); // actual code analysis
                    x.PushScriptState();
                });
                // Runs after the scopes are entered, so anything a subclass sets here belongs to
                // the fresh function state.
                AnalyserInit();

                expression.Body.Accept(this);

                // Popping before exiting leaves the script list in place until ExitScope merges it
                // with the state at the end of the body.
                AnalyserList?.ForEach((Analyser x) => {
                    x.PopScriptState();
                    x.ExitScope(false);
                });
                // Reads the merged result while the analysers still sit in the baseline scope,
                // before the silent exit discards it.
                AnalyserResult();

                // Restore state completely
                AnalyserList?.ForEach((Analyser x) => x.ExitScope(true));
            }

            return 0;
        }
        
        /// <summary>
        /// Only the constructed function expression is visited; if there is none, nothing is
        /// visited.
        /// </summary>
        public override int Visit(NewExpression expression)
        {
            expression.FunctionExpression?.Accept(this);
            return 0;
        }

        public override int Visit(DeleteExpression expression)
        {
            expression.Expression.Accept(this);
            return 0;
        }

        /// <summary>
        /// The catch part starts from the pre-try state, not from wherever the try part stopped,
        /// and the two are merged. A missing catch still adds that pre-try path as a branch.
        /// </summary>
        public override int Visit(TryCatchFinallyExpression expression)
        {
            // Try is a scope by itself
            AnalyserList?.ForEach((Analyser x) => x.EnterScope());
            expression.Try.Accept(this);

            // Catch is a new scope branch
            AnalyserList?.ForEach((Analyser x) => x.NewScopeBranch());
            expression.Catch?.Accept(this);

            // Finish scope, merging both try and catch
            AnalyserList?.ForEach((Analyser x) => x.ExitScope());

            // Finally branch is always executed
            expression.Finally?.Accept(this);
            return 0;
        }

        /// <summary>
        /// The thrown expression is visited first; the path then ends like a return, with its state
        /// recorded in the enclosing script or root function list.
        /// </summary>
        public override int Visit(ThrowExpression expression)
        {
            expression.Expression.Accept(this);
            AnalyserList?.ForEach((Analyser x) => x.BreakScopeBranch(true));
            return 0;
        }

        /// <summary>
        /// Only member values are visited, in order; member names are not.
        /// </summary>
        public override int Visit(StructLiteralExpression expression)
        {
            for (int i = 0; i < expression.Definitions.Count; i++)
            {
                // Omit checking constructor, since it's an identifier
                // Tokens should be visited, as they may contain patterns (scripts)
                expression.Definitions[i].Value.Accept(this);
            }
            return 0;
        }

        /// <summary>
        /// Ends the path and hands its state to the innermost loop scope, which also includes a
        /// switch.
        /// </summary>
        public override int Visit(BreakExpression expression)
        {
            AnalyserList?.ForEach((Analyser x) => x.BreakScopeBranch(false));
            return 0;
        }

        public override int Visit(ContinueExpression expression)
        {
            // Continue is treated like break: the state at this point joins the loop's exit merge.
            AnalyserList?.ForEach((Analyser x) => x.BreakScopeBranch(false));
            return 0;
        }

        /// <summary>
        /// No NewScopeBranch is made before exiting, so there is no zero-iteration path. The merged
        /// result is the state after body and condition plus any break states, reflecting that the
        /// body runs at least once.
        /// </summary>
        public override int Visit(DoUntilExpression expression)
        {
            // Body is at same scope as loop, but conditional isn't.
            AnalyserList?.ForEach((Analyser x) => x.EnterScope());
            AnalyserList?.ForEach((Analyser x) => x.PushLoopState());

            expression.Body.Accept(this);
            expression.Conditional.Accept(this);

            // Restore state
            AnalyserList?.ForEach((Analyser x) => {
                x.PopLoopState();
                x.ExitScope();
            });
            return 0;
        }

        public override int Visit(ExitExpression expression)
        {
            // exit leaves the script, so like return it goes to the script-level list.
            AnalyserList?.ForEach((Analyser x) => x.BreakScopeBranch(true));
            return 0;
        }

        /// <summary>
        /// The merge combines three kinds of path: the state after statement and body, the path
        /// where the body never ran (made by NewScopeBranch below), and any break or continue
        /// states.
        /// </summary>
        public override int Visit(ForExpression expression)
        {
            // Initializer and conditional aren't in loops, but body and statement is.
            expression.Initializer?.Accept(this);
            expression.Conditional?.Accept(this);
            AnalyserList?.ForEach((Analyser x) => x.EnterScope());
            AnalyserList?.ForEach((Analyser x) => x.PushLoopState());

            // If constant false, the loop body never runs.
            if (expression.Conditional != null && GmlConstantValue.EvaluateExpression(expression.Conditional)?.IsTruthy() == false)
            {
                // For example, for (;false;) discards the body path, so only the zero-iteration
                // path survives the merge.
                AnalyserList?.ForEach((Analyser x) => x.DiscardBranch = true);
            }

            // Statement and body
            expression.Statement?.Accept(this);
            // The step statement is visited before the body on the same path, so for a variable
            // assigned in both, the body's assignment is the one recorded.
            expression.Body.Accept(this);

            // Combine all branches
            AnalyserList?.ForEach((Analyser x) => x.NewScopeBranch());

            AnalyserList?.ForEach((Analyser x) => {
                x.PopLoopState();
                x.ExitScope();
            });

            return 0;
        }

        /// <summary>
        /// Prunes by constant condition: if (false) discards the then-path, if (true) discards the
        /// else-path or the implicit empty one, and a non-constant condition keeps both.
        /// </summary>
        public override int Visit(IfExpression expression)
        {
            // The condition is folded from the expression as written; a symbol condition gives
            // null, so both branches are kept.
            var conditional = GmlConstantValue.EvaluateExpression(expression.Conditional)?.IsTruthy();
            expression.Conditional.Accept(this);

            // Then branch, discard if it doesn't run
            AnalyserList?.ForEach((Analyser x) => x.EnterScope());
            if(conditional == false)
            {
                AnalyserList?.ForEach((Analyser x) => x.DiscardBranch = true);
            }
            expression.Then.Accept(this);

            AnalyserList?.ForEach((Analyser x) => x.NewScopeBranch());            
            if(conditional == true)
            {
                AnalyserList?.ForEach((Analyser x) => x.DiscardBranch = true);
            }
            // With no else, the branch is the unchanged pre-if state, standing for the path that
            // skipped the then-part.
            expression.Else?.Accept(this);

            AnalyserList?.ForEach((Analyser x) => x.ExitScope());

            return 0;
        }

        public override int Visit(RepeatExpression expression)
        {
            // Conditional and statement are not in loops
            var constant = GmlConstantValue.EvaluateExpression(expression.Conditional);
            expression.Conditional.Accept(this);
            // Like for, a repeat merges the body path with a zero-iteration path.
            AnalyserList?.ForEach((Analyser x) => x.EnterScope());
            AnalyserList?.ForEach((Analyser x) => x.PushLoopState());

            // If the repeat count is a constant that is not positive, the body never runs
            if (constant != null && constant.ConstType == GmlConstantValue.GmlConstantType.REAL && constant.RealValue <= 0)
            {
                // For example, repeat (0) or repeat (-1) discards the body; a string or symbol
                // count never discards it.
                AnalyserList?.ForEach((Analyser x) => x.DiscardBranch = true);
            }

            // Body
            expression.Body.Accept(this);

            // Combine all branches
            AnalyserList?.ForEach((Analyser x) => x.NewScopeBranch());
            
            AnalyserList?.ForEach((Analyser x) => {
                x.PopLoopState();
                x.ExitScope();
            });

            return 0;
        }

        /// <summary>
        /// The returned value is visited before the path ends, and the state at return time is what
        /// joins the function's or script's final merge.
        /// </summary>
        public override int Visit(ReturnExpression expression)
        {
            expression.Body?.Accept(this);

            // Stop tracing the state from here onwards
            AnalyserList?.ForEach((Analyser x) => x.BreakScopeBranch(true));

            return 0;
        }

        /// <summary>
        /// Every case body starts from the pre-switch state, so fall-through between cases is not
        /// modelled. A break inside a case reaches this scope through PushLoopState.
        /// </summary>
        public override int Visit(SwitchExpression expression)
        {
            var constant = GmlConstantValue.EvaluateExpression(expression.Conditional);
            expression.Conditional.Accept(this);

            // All branches happen in a loop
            AnalyserList?.ForEach((Analyser x) => x.EnterScope());
            AnalyserList?.ForEach((Analyser x) => x.PushLoopState());

            // Check case conditionals and bodies
            bool defaultCase = false;
            IReadOnlyList<SwitchExpression.Branch> branches = expression.Branches;
            int branchCount = branches.Count;
            for (int i = 0; i < branchCount; i++)
            {
                SwitchExpression.Branch branch = branches[i];
                // Before each case after the first, the previous case's end state is saved as a
                // branch and the state is reset to the pre-switch state.
                if (i != 0)
                {
                    AnalyserList?.ForEach((Analyser x) => x.NewScopeBranch()); // Branch
                }

                // Branch is skipped only if every case value provably differs from the constant
                bool shouldCase = constant != null;
                // For example, with switch (2), case 1 gives Eq false, so the case stays skippable
                // and its body is discarded, while case 2 gives Eq true and clears the flag. A
                // case value that cannot be folded also clears it, and a non-constant switch value
                // never discards any case.
                for(int j = 0; j < branch.Conditionals.Count; j++)
                {
                    SwitchExpression.BranchConditional cond = branch.Conditionals[j];
                    // A default label lets the branch run whatever the value, so that branch is
                    // never discarded.
                    if (cond.CaseToken.Type == TokenType.Default)
                    {
                        defaultCase = true;
                        shouldCase = false;
                        continue;
                    }

                    // If a switch case analysis wasn't preempted check of constant match
                    if (shouldCase)
                    {
                        GmlConstantValue other = GmlConstantValue.EvaluateExpression(cond.Expression);
                        var condSkip = other != null ? constant.Eq(other) : null;
                        if (condSkip == null || condSkip.IsTruthy() != false)
                        {
                            shouldCase = false;
                        }
                    }

                    // Visit case value in case it contains macros
                    cond.Expression.Accept(this);
                }


                // Discarding happens after the labels have been visited, so macro expansion in
                // labels still runs on the live path.
                if (shouldCase)
                {
                    AnalyserList?.ForEach((Analyser x) => x.DiscardBranch = true);
                }
                
                
                // Visit case body
                branch.Body.Accept(this);
            }

            // Merge branch states (as a loop) if there was no default branch
            // otherwise the original branch state may be omitted entirely.
            if (!defaultCase)
            {
                // Without default, a final NewScopeBranch saves the last case and adds the
                // pre-switch path for a value that matches no case. With default that path cannot
                // happen, so only the case paths and break states are merged.
                AnalyserList?.ForEach((Analyser x) => {
                    x.NewScopeBranch(); 
                    x.PopLoopState();
                    x.ExitScope();
                });
            }
            else
            {
                AnalyserList?.ForEach((Analyser x) => {
                    x.PopLoopState();
                    x.ExitScope();
                });
            }

            return 0;
        }

        /// <summary>
        /// Each declaration is recorded as a local variable after its initializer is visited. A
        /// declaration without an initializer is recorded with a null value, which CheckExpression
        /// treats like an untracked name.
        /// </summary>
        public override int Visit(VarExpression expression)
        {
            for (int i = 0; i < expression.Declarations.Count; i++)
            {
                var var = expression.Declarations[i];

                var.Initializer?.Accept(this);
                variableAnalyser?.SetVar(var.Token.Value, var.Initializer);
            }
            return 0;
        }

        /// <summary>
        /// Like for: the body path and a zero-iteration path are merged, and while (false) discards
        /// the body.
        /// </summary>
        public override int Visit(WhileExpression expression)
        {
            // Body is at same scope as loop, but conditional isn't.
            var cond = GmlConstantValue.EvaluateExpression(expression.Conditional)?.IsTruthy();
            expression.Conditional.Accept(this);
            AnalyserList?.ForEach((Analyser x) => x.EnterScope());
            AnalyserList?.ForEach((Analyser x) => x.PushLoopState());

            if (cond == false)
            {
                AnalyserList?.ForEach((Analyser x) => x.DiscardBranch = true);
            }

            expression.Body.Accept(this);

            // Restore state and merge all possibilities from this loop
            AnalyserList?.ForEach((Analyser x) => x.NewScopeBranch());
            AnalyserList?.ForEach((Analyser x) => {
                x.PopLoopState();
                x.ExitScope();
            });
            return 0;
        }

        /// <summary>
        /// The body may run any number of times, including zero, so it is handled as a loop. A
        /// capture that folds to the symbol noone makes the body visited on a discarded path.
        /// </summary>
        public override int Visit(WithExpression expression)
        {
            // Capture is not in a scope. Body is a scope inside a loop.
            var capture = GmlConstantValue.EvaluateExpression(expression.Capture);
            expression.Capture.Accept(this);
            AnalyserList?.ForEach((Analyser x) => x.EnterScope());
            AnalyserList?.ForEach((Analyser x) => x.PushLoopState());

            // Don't visit body if capture target is always noone
            if (capture?.ConstType == GmlConstantValue.GmlConstantType.SYMBOL && capture.StringValue == "noone")
            {
                AnalyserList?.ForEach((Analyser x) => x.DiscardBranch = true);
            }

            // Visit with body
            expression.Body.Accept(this);

            // Combine branches
            AnalyserList?.ForEach((Analyser x) => x.NewScopeBranch());
            AnalyserList?.ForEach((Analyser x) => {
                x.PopLoopState();
                x.ExitScope();
            });

            return 0;
        }

        public override int Visit(EnumExpression expression)
        {
            // Don't check enum expression (initializers are literal numbers)
            return 0;
        }
        #endregion

        #region Structural element code
        public override int Visit(EmptyExpression expression)
        {
            return 0;
        }

        public override int Visit(AccessorExpression expression)
        {
            // Always visit the nesting parts
            expression.Left.Accept(this);
            // The left part is visited first, then the indexes in order.
            expression.IndexX.Accept(this);
            if (expression.IndexY != null)
            {
                expression.IndexY.Accept(this);
            }
            return 0;
        }

        public override int Visit(ArrayExpression expression)
        {
            // The left part is visited first, then whichever indexes are present.
            expression.Left.Accept(this);
            if (expression.IndexX != null)
            {
                expression.IndexX.Accept(this);
            }
            if (expression.IndexY != null)
            {
                expression.IndexY.Accept(this);
            }
            return 0;
        }

        public override int Visit(ArrayLiteralExpression expression)
        {
            // Elements are visited in order.
            for (int i = 0; i < expression.Expressions.Count; i++)
            {
                expression.Expressions[i].Accept(this);
            }
            return 0;
        }
        
        /// <summary>
        /// Assignment targets are recorded in the variable analyser only after both sides are
        /// visited, so macros or branches inside the right side are processed before the new value
        /// is stored.
        /// </summary>
        public override int Visit(BinaryOperatorExpression expression)
        {
            switch (expression.Token.Type)
            {
                // Special case for assignments
                case TokenType.Assign:
                    // Left hand side can be visited safely.
                    expression.Left.Accept(this);

                    expression.Right.Accept(this);
                    // Stores the right-hand expression itself, unevaluated; SetVar ignores targets
                    // that are not identifiers.
                    variableAnalyser?.SetVar(expression.Left, expression.Right);
                    break;
                case TokenType.AddAssign:
                case TokenType.SubAssign:
                case TokenType.MulAssign:
                case TokenType.DivAssign:
                case TokenType.ModAssign:
                case TokenType.BitLeftShiftAssign:
                case TokenType.BitRightShiftAssign:
                case TokenType.BitOrAssign:
                case TokenType.BitAndAssign:
                case TokenType.BitXorAssign:
                    // Compound assignments store the whole operation as the new value
                    expression.Left.Accept(this);
                    expression.Right.Accept(this);
                    // For example, x += 1 records the whole x += 1 expression as the value of x,
                    // not a computed sum.
                    variableAnalyser?.SetVar(expression.Left, expression);
                    break;

                // Special case for nullish coalescing and short-circuit operators
                case TokenType.NullishCoalesceAssign:
                case TokenType.NullishCoalesce:
                case TokenType.ConditionalAnd:
                case TokenType.ConditionalOr:
                    // Visit left node only
                    expression.Left.Accept(this);

                    // Visit right node as if two scopes
                    AnalyserList?.ForEach((Analyser x) => x.EnterScope());
                    // After NewScopeBranch, the current state resets to the pre-right state and
                    // ExitScope merges both. If the right side assigns x = 1 and x held a
                    // different tracked value before, x ends Mixed; a variable first assigned
                    // there stays unmixed.
                    expression.Right.Accept(this);
                    AnalyserList?.ForEach((Analyser x) => { 
                        x.NewScopeBranch();
                        x.ExitScope(); 
                    });

                    // Mark left side as touched, for NullCoalesceAssign: store visited expression
                    if (expression.Token.Type == TokenType.NullishCoalesceAssign)
                    {
                        // The stored value is the whole ??= expression.
                        variableAnalyser?.SetVar(expression.Left, expression);
                    }
                    break;
                default:
                    // Default to both sides
                    expression.Left.Accept(this);
                    expression.Right.Accept(this);
                    break;
            }

            return 0;
        }
        
        public override int Visit(BlockExpression expression)
        {
            // Statements are visited in order, so later assignments overwrite earlier ones on the
            // same path.
            for (int i = 0; i < expression.Expressions.Count; i++)
            {
                expression.Expressions[i].Accept(this);
            }
            return 0;
        }
        
        public override int Visit(BooleanExpression expression)
        {
            return 0;
        }
        public override int Visit(CallExpression expression)
        {
            // Only the arguments are visited, in order.
            for (int i = 0; i < expression.Arguments.Count; i++)
            {
                expression.Arguments[i].Accept(this);
            }
            return 0;
        }

        /// <summary>
        /// An identifier naming a project macro is analysed as if the macro body were written at
        /// this point, and the macro's visit result is passed back.
        /// </summary>
        public override int Visit(IdentifierExpression expression)
        {
            // Visit macros as if they are defined
            var ident = expression.Value;
            var project = Context.Project;
            // The stack check stops a macro that refers to itself, directly or through other
            // macros, from being expanded again while its own body is being visited. For example,
            // with A defined using B and B using A, the walk expands A, then B, then stops.
            if (project.Macros.TryGetValue(ident, out var macro) && !macroStack.Contains(ident))
            {
                macroStack.Push(ident);
                int ret = macro.Accept(this);
                macroStack.Pop();
                return ret;
            }

            return 0;
        }
        public override int Visit(MacroExpression expression)
        {
            // Ignore body (residual macro handler called each time this expression is visited)
            variableAnalyser?.SetVar(expression.Name, expression.Macro);
            return 0;
        }

        public override int Visit(NumberExpression expression)
        {
            return 0;
        }
        public override int Visit(PostfixOperatorExpression expression)
        {
            // Only the operand is visited; postfix operators record nothing in the variable
            // analyser.
            expression.Left.Accept(this);
            return 0;
        }
        public override int Visit(PrefixOperatorExpression expression)
        {
            // Only the operand is visited; prefix operators record nothing in the variable
            // analyser.
            expression.Right.Accept(this);
            return 0;
        }
        /// <summary>
        /// Unlike a root function, no baseline scope is entered and nothing is restored silently
        /// afterwards, so the merged state remains current. AnalyserInit also runs before the
        /// scopes are entered.
        /// </summary>
        public override int Visit(ScriptExpression expression)
        {
            AnalyserInit();

            // Script is a root scope for analysers
            AnalyserList?.ForEach((Analyser x) => {
                x.EnterScope();
                x.PushScriptState();
            });

            for (int i = 0; i < expression.Expressions.Count; i++)
            {
                expression.Expressions[i].Accept(this);
            }

            AnalyserList?.ForEach((Analyser x) => {
                // Restore state completely
                x.PopScriptState();
                x.ExitScope();
            });
            // Runs after the merge, so results cover every path that left the script, including
            // returns, exits and throws.
            AnalyserResult();
            return 0;
        }
        public override int Visit(StringExpression expression)
        {
            return 0;
        }
        /// <summary>
        /// Both arms are always kept, even for a constant condition, and each starts from the state
        /// after the condition.
        /// </summary>
        public override int Visit(TernaryExpression expression)
        {
            // Always two branches
            expression.Conditional?.Accept(this);

            AnalyserList?.ForEach((Analyser x) => x.EnterScope());
            expression.Then?.Accept(this);
            AnalyserList?.ForEach((Analyser x) => x.NewScopeBranch());
            expression.Else?.Accept(this);
            AnalyserList?.ForEach((Analyser x) => x.ExitScope());
            return 0;
        }

        public int Visit(UndefinedExpression expression)
        {
            return 0;
        }
        /// <summary>
        /// End-of-script markers have no children and change no state.
        /// </summary>
        public override int Visit(EndOfScriptExpression expression)
        {
            return 0;
        }


        #endregion
    }
}
