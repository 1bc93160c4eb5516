/*
 * Extends the tree walk with flow-sensitive state, so lint rules can ask whether the paths through
 * a script or root function agree on a source expression and a numeric range. Control constructs
 * open a scope with ScopeBegin, run each alternative, call ScopeBranch between alternatives, and
 * call ScopeEnd to fold the union back into the enclosing state. Break, continue, exit and return
 * go through JumpGoto, which merges the current state into the handle that JumpBegin registered
 * for the nearest loop, switch or function, then marks the current path discarded. The state
 * buffer and the three jump stacks are static arrays used by every instance, while the indices
 * into them belong to each instance. After the outermost return scope closes, LintResult runs with
 * the merged state on top.
 */
using System;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Lexer;

namespace DalroMex.Feather.GML.Parser.Visitors
{
    /// <summary>
    /// Facts gathered along one path: an optional source expression and a range from rangeMin to
    /// rangeMax, plus flags for whether merged paths disagreed and whether this path ended in a
    /// jump.
    /// </summary>
    public struct LintRuleState
    {
        /// <summary>
        /// A range whose max is below its min means no path has been merged in yet;
        /// StatePlaceholder writes 1 and 0 to get this.
        /// </summary>
        public bool IsPlaceholder => rangeMax < rangeMin;
        public Expression source;
        public short rangeMin;
        public short rangeMax;
        /// <summary>
        /// Set by StateMerge when the paths it joins differ in range or in whether a source is set.
        /// </summary>
        public bool inconsistentCodePaths;
        /// <summary>
        /// Set by JumpGoto once a path has jumped. StateMerge ignores a discarded source, and
        /// ScopeEnd does not copy a discarded scope into its parent.
        /// </summary>
        public bool discarded;
    }

    public class SemanticContextualVisitor : ContextualVisitor
    {
        /// <summary>
        /// Reads and writes the top state only; this and every accessor below throw
        /// LintRuleException when no scope is open.
        /// </summary>
        public Expression Source
        {
            get
            {
                if (stateIndex < 0)
                {
                    throw new LintRuleException("unable to get source - LintRuleState[] is empty");
                }
                return states[stateIndex].source;
            }
            set
            {
                if (stateIndex < 0)
                {
                    throw new LintRuleException("unable to set source - LintRuleState[] is empty");
                }
                states[stateIndex].source = value;
            }
        }

        public bool InconsistentCodePaths
        {
            get
            {
                if (stateIndex < 0)
                {
                    throw new LintRuleException("unable to get inconsistent code paths - LintRuleState[] is empty");
                }
                return states[stateIndex].inconsistentCodePaths;
            }
        }

        public bool Discarded
        {
            get
            {
                if (stateIndex < 0)
                {
                    throw new LintRuleException("unable to get discarded - LintRuleState[] is empty");
                }
                return states[stateIndex].discarded;
            }
            set
            {
                if (stateIndex < 0)
                {
                    throw new LintRuleException("unable to discard - LintRuleState[] is empty");
                }
                states[stateIndex].discarded = value;
            }
        }

        /// <summary>
        /// With relative set, the value is added to both current bounds: current [1, 3] and range 2
        /// give [3, 5]. Applied to a placeholder [1, 0], the result [3, 2] stays a placeholder. The
        /// sums are narrowed back to short.
        /// </summary>
        public void SetRange(short range, bool relative = false)
        {
            if (stateIndex < 0)
            {
                throw new LintRuleException("unable to set range - LintRuleState[] is empty");
            }
            short rangeMin = range;
            short rangeMax = range;
            if (relative)
            {
                rangeMin += states[stateIndex].rangeMin;
                rangeMax += states[stateIndex].rangeMax;
            }
            SetRange(rangeMin, rangeMax);
        }

        /// <summary>
        /// Writes both bounds as given; passing rangeMax below rangeMin turns the top state into a
        /// placeholder.
        /// </summary>
        public void SetRange(short rangeMin, short rangeMax)
        {
            if (stateIndex < 0)
            {
                throw new LintRuleException("unable to set range - LintRuleState[] is empty");
            }
            states[stateIndex].rangeMin = rangeMin;
            states[stateIndex].rangeMax = rangeMax;
        }

        public bool RangeEquals(short expected)
        {
            if (stateIndex < 0)
            {
                throw new LintRuleException("unable to get range - LintRuleState[] is empty");
            }
            short rangeMin = states[stateIndex].rangeMin;
            short rangeMax = states[stateIndex].rangeMax;
            // True only when all merged paths agree on one value: [2, 2] with expected 2 is true,
            // while [1, 2] is false.
            return rangeMin == rangeMax && rangeMin == expected;
        }

        public bool RangeGreaterThan(short expected)
        {
            if (stateIndex < 0)
            {
                throw new LintRuleException("unable to get range - LintRuleState[] is empty");
            }
            // Compares the lower bound, so it holds only if every merged path exceeded expected; a
            // placeholder [1, 0] passes for expected 0.
            return states[stateIndex].rangeMin > expected;
        }

        public bool RangeLessThan(short expected)
        {
            if (stateIndex < 0)
            {
                throw new LintRuleException("unable to get range - LintRuleState[] is empty");
            }
            // Uses the upper bound, so every path must be below expected; a placeholder [1, 0]
            // passes for expected 1.
            return states[stateIndex].rangeMax < expected;
        }

        /// <summary>
        /// Capacity of the state buffer and of each jump stack.
        /// </summary>
        private const int BUFFER_SIZE = 256;
        /// <summary>
        /// Static, so all instances use one buffer. stateIndex is this instance's top slot and
        /// starts at -1, meaning no scope is open.
        /// </summary>
        private static readonly LintRuleState[] states = new LintRuleState[BUFFER_SIZE];
        private int stateIndex = -1;
        /// <summary>
        /// Jump stacks hold state handles. An entry of -1 means jumps of that kind stop at this
        /// level without merging anywhere.
        /// </summary>
        private static readonly int[] breakHandles = new int[BUFFER_SIZE];
        private static readonly int[] returnHandles = new int[BUFFER_SIZE];
        private static readonly int[] continueHandles = new int[BUFFER_SIZE];
        /// <summary>
        /// Top of each jump stack; -1 when the stack is empty.
        /// </summary>
        private int breakIndex = -1;
        private int returnIndex = -1;
        private int continueIndex = -1;

        protected SemanticContextualVisitor(ResourceContext context) : base(context) { }
        
        /// <summary>
        /// Struct assignment copies every field, including discarded and the source reference.
        /// </summary>
        private void StateCopy(int source, int destination)
        {
            states[destination] = states[source];
        }

        /// <summary>
        /// Resets the slot to an empty path: no source, range [0, 0] and no flags. Unlike a
        /// placeholder, this counts as a real path when merged.
        /// </summary>
        private void StateClear(int handle)
        {
            states[handle].source = null;
            states[handle].rangeMin = default;
            states[handle].rangeMax = default;
            states[handle].inconsistentCodePaths = false;
            states[handle].discarded = false;
        }

        private void StatePlaceholder(int handle)
        {
            // Only the range is touched, and the other fields keep whatever the slot held.
            // StateMerge replaces all of them when it first merges into a placeholder.
            states[handle].rangeMin = 1;
            states[handle].rangeMax = 0;
        }

        private void StateMerge(int source, int destination)
        {
            // A path that already jumped away contributes nothing here; its state was merged at
            // the jump target.
            if (states[source].discarded)
                return;
            // The first path to arrive is copied as is, so a lone branch is never flagged
            // inconsistent.
            if (states[destination].IsPlaceholder)
            {
                StateCopy(source, destination);
                return;
            }

            // Otherwise the union is built: flags are ORed, a source set on only one side counts
            // as disagreement, and the range widens to cover both. Example: destination [1, 1] and
            // source [0, 2] become [0, 2] with inconsistentCodePaths set. When both sources are
            // non-null, the destination keeps its own and the two are not compared.
            bool inconsistentCodePaths = states[source].inconsistentCodePaths || states[destination].inconsistentCodePaths;
            if ((states[destination].source == null) != (states[source].source == null))
            {
                inconsistentCodePaths = true;
            }
            if (states[destination].source == null)
            {
                states[destination].source = states[source].source;
            }
            if (states[source].rangeMin < states[destination].rangeMin)
            {
                states[destination].rangeMin = states[source].rangeMin;
                inconsistentCodePaths = true;
            }
            if (states[source].rangeMax > states[destination].rangeMax)
            {
                states[destination].rangeMax = states[source].rangeMax;
                inconsistentCodePaths = true;
            }
            states[destination].inconsistentCodePaths = inconsistentCodePaths;
        }

        /// <summary>
        /// Links handles with a jump and pushes them to a jump stack.
        /// </summary>
        /// <exception cref="LintRuleException"></exception>
        public void JumpBegin(int handle, bool @return = false, bool @break = false, bool @continue = false)
        {
            if (stateIndex < 0)
            {
                throw new LintRuleException("handle does not point to a valid state");
            }
            int definedBreakHandle = handle;
            int definedContinueHandle = handle;
            // A return target also pushes break and continue entries of -1 unless those were
            // requested too. A break or continue that reaches function or script level then merges
            // nowhere and only discards its path. JumpEnd(@return) pops all three to match.
            if (@return)
            {
                if (returnIndex + 1 >= BUFFER_SIZE)
                {
                    throw new LintRuleException("return stack overflow");
                }
                returnIndex++;
                returnHandles[returnIndex] = handle;
                if (!@break)
                {
                    @break = true;
                    definedBreakHandle = -1;
                }
                if (!@continue)
                {
                    @continue = true;
                    definedContinueHandle = -1;
                }
            }
            if (@break)
            {
                if (breakIndex + 1 >= BUFFER_SIZE)
                {
                    throw new LintRuleException("break stack overflow");
                }
                breakIndex++;
                breakHandles[breakIndex] = definedBreakHandle;
            }
            if (@continue)
            {
                if (continueIndex + 1 >= BUFFER_SIZE)
                {
                    throw new LintRuleException("continue stack overflow");
                }
                continueIndex++;
                continueHandles[continueIndex] = definedContinueHandle;
            }
        }
        
        /// <summary>
        /// Fetches a handle defined by the jump stack, and merges the handles together.
        /// If the handle is incomplete, no merge occurs.
        /// </summary>
        public void JumpGoto(bool @return = false, bool @break = false, bool @continue = false)
        {
            if (stateIndex < 0)
            {
                throw new LintRuleException("LintRuleState[] is empty");
            }
            // Each requested target is merged only if its stack has an entry and that entry is not
            // -1.
            if (@return && returnIndex >= 0 && returnHandles[returnIndex] != -1)
            {
                StateMerge(stateIndex, returnHandles[returnIndex]);
            }
            if (@break && breakIndex >= 0 && breakHandles[breakIndex] != -1)
            {
                StateMerge(stateIndex, breakHandles[breakIndex]);
            }
            if (@continue && continueIndex >= 0 && continueHandles[continueIndex] != -1)
            {
                StateMerge(stateIndex, continueHandles[continueIndex]);
            }
            // The current path is always marked discarded, even when nothing was merged, so code
            // after the jump in the same branch is ignored by later merges. Example: in if (c)
            // break; the then-branch reaches the loop handle here, and the following ScopeBranch
            // skips it, leaving only the else path for the code after the if.
            states[stateIndex].discarded = true;
        }
        
        /// <summary>
        /// Pops a handle from the jump stack.
        /// </summary>
        /// <exception cref="LintRuleException"></exception>
        public void JumpEnd(bool @return = false, bool @break = false, bool @continue = false)
        {
            // Pops must mirror the flags of the matching JumpBegin; popping a return also pops the
            // break and continue entries that JumpBegin pushed with it.
            if (@return)
            {
                if (returnIndex < 0)
                {
                    throw new LintRuleException("return stack underflow");
                }
                returnIndex--;

                @break = true;
                @continue = true;
            }
            if (@break)
            {
                if (breakIndex < 0)
                {
                    throw new LintRuleException("break stack underflow");
                }
                breakIndex--;
            }
            if (@continue)
            {
                if (continueIndex < 0)
                {
                    throw new LintRuleException("continue stack underflow");
                }
                continueIndex--;
            }
        }

        /// <summary>
        /// Pushes a handle from the buffer. The buffer can store up to {BUFFER_SIZE} handles.<br/>
        /// A handle is a <see cref="LintRuleState"/> encapsulated as an integer, with a few
        /// restrictions on how it can be used to update internal state.<br/>
        /// Handles can be merged of the same scope using <see cref="ScopeBranch"/>.
        /// </summary>
        /// <exception cref="LintRuleException"></exception>
        public int ScopeBegin(bool inherit = true)
        {
            // Two slots are needed: the returned handle, which collects merged branches, and above
            // it the working state for the first branch. From an empty buffer this yields handle 0
            // and working slot 1; the next nested scope yields 2 and 3.
            if (stateIndex + 2 >= BUFFER_SIZE)
            {
                throw new LintRuleException("LintRuleState[] overflow");
            }
            stateIndex++;
            StatePlaceholder(stateIndex);
            int returnHandle = stateIndex;
            stateIndex++;
            // The working slot starts as a copy of the enclosing scope's working state two slots
            // below, so branches see facts set before the scope. With inherit false, or with no
            // enclosing scope, it starts cleared.
            if (inherit && stateIndex >= 2)
            {
                StateCopy(stateIndex - 2, stateIndex);
                return returnHandle;
            }
            StateClear(stateIndex);
            return returnHandle;
        }
        
        /// <summary>
        /// Merges the most recent handle with the same handle of its sibling. This updates
        /// the sibling handle to contain the union between the two.
        /// </summary>
        /// <exception cref="LintRuleException"></exception>
        public void ScopeBranch()
        {
            if (stateIndex < 0)
            {
                throw new LintRuleException("LintRuleState[] underflow");
            }
            // Folds the finished branch into the scope handle, then restarts the working slot from
            // the enclosing state so the next alternative does not see the previous one's changes.
            StateMerge(stateIndex, stateIndex - 1);
            if (stateIndex >= 2)
            {
                StateCopy(stateIndex - 2, stateIndex);
                return;
            }
            StateClear(stateIndex);
        }

        /// <summary>
        /// Pops the most recent scope, merging its last branch into the scope's handle.<br/>
        /// Unless discarded, if the scope's handle is still a placeholder the parent is set to discarded;
        /// otherwise, if the scope's handle isn't discarded, it is copied into the parent.
        /// </summary>
        /// <exception cref="LintRuleException"></exception>
        public void ScopeEnd(bool discard = false)
        {
            // The last branch is merged before the working slot is popped; the handle then holds
            // the union of every branch that did not jump.
            StateMerge(stateIndex, stateIndex - 1);
            stateIndex--;
            if (stateIndex < 0)
            {
                throw new LintRuleException("LintRuleState[] underflow");
            }
            // A handle at slot 0 has no parent working state to update, and discard skips the
            // update entirely. A handle still holding a placeholder means every branch jumped, so
            // the parent path is marked discarded too: an if whose then and else both return
            // leaves the code after it discarded. Otherwise the merged union replaces the parent's
            // working state.
            if (!discard && stateIndex > 0)
            {
                if (states[stateIndex].IsPlaceholder)
                {
                    states[stateIndex - 1].discarded = true;
                }
                else if (!states[stateIndex].discarded)
                {
                    StateCopy(stateIndex, stateIndex - 1);
                }
            }
            // Pops the handle slot, leaving the parent's working state on top.
            stateIndex--;
        }

        /// <summary>
        /// Hook run while the top state holds the merged result of the whole body, every return
        /// plus the fall-through end. Overrides can read Source, Discarded, InconsistentCodePaths
        /// and the range checks here.
        /// </summary>
        protected virtual void LintResult() { }
        
        public override int Visit(FunctionExpression expression)
        {
            if ((object)Context.RootExpression == expression)
            {
                // The non-inheriting outer scope starts the function from a cleared state.
                ScopeBegin(false); // global

                // The inner scope's handle is the return target: every return or exit merges into
                // it, and the fall-through end joins it in ScopeEnd.
                int returnHandle = ScopeBegin();
                JumpBegin(returnHandle, @return: true);

                expression.Body.Accept(this);

                JumpEnd(@return: true);

                // Closing the inner scope copies the merged result into the outer working state,
                // which LintResult then reads.
                ScopeEnd();

                LintResult();

                // discard: true drops the outer scope without writing into any slot below it.
                ScopeEnd(true);
            }
            return 0;
        }

        public override int Visit(NewExpression expression)
        {
            expression.FunctionExpression.Accept(this);
            return 0;
        }

        public override int Visit(DeleteExpression expression)
        {
            expression.Expression.Accept(this);
            return 0;
        }

        public override int Visit(TryCatchFinallyExpression expression)
        {
            // Try and Catch are alternatives; when Catch is null, the second alternative is the
            // state as it was before the try. Finally runs after the merge, in the enclosing
            // state, so it applies to both.
            ScopeBegin();

            expression.Try.Accept(this);

            ScopeBranch();

            expression.Catch?.Accept(this);

            ScopeEnd();

            expression.Finally?.Accept(this);
            return 0;
        }

        public override int Visit(ThrowExpression expression)
        {
            expression.Expression.Accept(this);
            return 0;
        }

        public override int Visit(StructLiteralExpression expression)
        {
            for (int i = 0; i < expression.Definitions.Count; i++)
            {
                expression.Definitions[i].Value.Accept(this);
            }
            return 0;
        }
        
        /// <summary>
        /// Merges into the innermost loop or switch handle, then discards this path.
        /// </summary>
        public override int Visit(BreakExpression expression)
        {
            JumpGoto(@break:true);
            return 0;
        }

        /// <summary>
        /// Switches push no continue entry, so inside a switch nested in a loop this reaches the
        /// loop's handle.
        /// </summary>
        public override int Visit(ContinueExpression expression)
        {
            JumpGoto(@continue:true);
            return 0;
        }

        public override int Visit(DoUntilExpression expression)
        {
            // There is no ScopeBranch before ScopeEnd because the body runs at least once, so no
            // path skips it. Break and continue both merge into the loop handle.
            int definition = ScopeBegin();
            JumpBegin(definition, @break: true, @continue: true);

            expression.Body.Accept(this);
            expression.Conditional.Accept(this);

            JumpEnd(@break: true, @continue: true);
            ScopeEnd();
            return 0;
        }
        
        public override int Visit(ExitExpression expression)
        {
            // Exit merges into the return handle, like a return without a value.
            JumpGoto(@return:true);
            return 0;
        }
        
        public override int Visit(ForExpression expression)
        {
            // Initializer and Conditional run at least once, so they update the enclosing state
            // outside the loop scope.
            expression.Initializer?.Accept(this);
            expression.Conditional?.Accept(this);
            int definition = ScopeBegin();
            JumpBegin(definition, @break: true, @continue: true);

            expression.Body.Accept(this);
            expression.Statement?.Accept(this);

            // After the body, the working slot is reset to the pre-loop state, which ScopeEnd
            // merges as the path where the loop runs zero times.
            ScopeBranch();
            JumpEnd(@break: true, @continue: true);

            ScopeEnd();
            return 0;
        }

        public override int Visit(IfExpression expression)
        {
            expression.Conditional.Accept(this);

            // Then and Else are alternatives. A missing Else leaves the pre-if state as the second
            // alternative, so a source set only in Then, when none was set before, marks the
            // merged paths inconsistent.
            ScopeBegin();

            expression.Then.Accept(this);

            ScopeBranch();

            expression.Else?.Accept(this);

            ScopeEnd();
            return 0;
        }
        
        public override int Visit(RepeatExpression expression)
        {
            expression.Conditional.Accept(this);
            int definition = ScopeBegin();
            JumpBegin(definition, @break: true, @continue: true);

            expression.Body.Accept(this);
            
            // Same shape as the for loop: the reset branch stands for zero iterations.
            ScopeBranch();
            JumpEnd(@break: true, @continue: true);

            ScopeEnd();
            return 0;
        }
        
        public override int Visit(ReturnExpression expression)
        {
            // The returned value is visited first, so its facts are part of the state merged at
            // the return handle.
            expression.Body?.Accept(this);
            JumpGoto(@return:true);
            return 0;
        }
        
        public override int Visit(SwitchExpression expression)
        {
            expression.Conditional.Accept(this);
            int definition = ScopeBegin();
            
            // Only break targets the switch; continue inside it still reaches the enclosing loop's
            // handle.
            JumpBegin(definition, @break: true);

            bool definedBranch = false;
            bool branchStarted = false;
            for (int i = 0; i < expression.Branches.Count; i++)
            {
                var branch = expression.Branches[i];

                // Each branch after the first starts with ScopeBranch, so it begins from the
                // pre-switch state rather than from where the previous branch ended.
                if (branchStarted)
                {
                    ScopeBranch();
                }
                else
                {
                    branchStarted = true;
                }
                
                for (int j = 0; j < branch.Conditionals.Count; j++)
                {
                    var conditional = branch.Conditionals[j];

                    if (conditional.CaseToken.Type == TokenType.Default)
                    {
                        definedBranch = true;
                    }
                    else
                    {
                        conditional.Expression.Accept(this);
                    }
                }
                branch.Body.Accept(this);
            }

            // Without a default label, the pre-switch state is added as one more alternative, for
            // the case where no label matches. A switch with no branches adds nothing extra and
            // keeps its unchanged working state.
            if (branchStarted && !definedBranch)
            {
                ScopeBranch();
            }

            JumpEnd(@break: true);

            ScopeEnd();
            return 0;
        }

        public override int Visit(VarExpression expression)
        {
            for (int i = 0; i < expression.Declarations.Count; i++)
            {
                expression.Declarations[i].Initializer?.Accept(this);
            }
            return 0;
        }
        
        public override int Visit(WhileExpression expression)
        {
            expression.Conditional.Accept(this);
            // Same as the for loop: the body is one branch, and the reset pre-loop state stands
            // for zero iterations.
            int definition = ScopeBegin();
            JumpBegin(definition, @break: true, @continue: true);

            expression.Body.Accept(this);
            
            ScopeBranch();
            JumpEnd(@break: true, @continue: true);
            ScopeEnd();

            return 0;
        }

        public override int Visit(WithExpression expression)
        {
            expression.Capture.Accept(this);
            int definition = ScopeBegin();
            // As with while, the reset branch after the body stands for the path where the body
            // does not run.
            JumpBegin(definition, @break: true, @continue: true);

            expression.Body.Accept(this);
            
            ScopeBranch();
            JumpEnd(@break: true, @continue: true);
            ScopeEnd();
            return 0;
        }

        public override int Visit(EnumExpression expression)
        {
            return 0;
        }

        public override int Visit(EmptyExpression expression)
        {
            return 0;
        }

        public override int Visit(AccessorExpression expression)
        {
            expression.Left.Accept(this);
            expression.IndexX.Accept(this);
            expression.IndexY?.Accept(this);
            return 0;
        }

        public override int Visit(ArrayExpression expression)
        {
            expression.Left.Accept(this);
            expression.IndexX?.Accept(this);
            expression.IndexY?.Accept(this);
            return 0;
        }

        public override int Visit(ArrayLiteralExpression expression)
        {
            for (int i = 0; i < expression.Expressions.Count; i++)
            {
                expression.Expressions[i].Accept(this);
            }
            return 0;
        }

        public override int Visit(BinaryOperatorExpression expression)
        {
            // For ??, ??=, || and &&, the right operand may not run, so it forms one branch and
            // the reset state forms the other. Example: in a && b, the facts from b are merged
            // with those from before b.
            switch (expression.Token.Type)
            {
                case TokenType.NullishCoalesce:
                case TokenType.NullishCoalesceAssign:
                case TokenType.ConditionalOr:
                case TokenType.ConditionalAnd:
                {
                    expression.Left.Accept(this);
                    ScopeBegin();
                    expression.Right.Accept(this);
                    ScopeBranch();
                    ScopeEnd();
                    break;
                }
                default:
                {
                    expression.Left.Accept(this);
                    expression.Right.Accept(this);
                    break;
                }
            }
            return 0;
        }

        public override int Visit(BlockExpression expression)
        {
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
            expression.FunctionExpression.Accept(this);
            for (int i = 0; i < expression.Arguments.Count; i++)
            {
                expression.Arguments[i].Accept(this);
            }
            return 0;
        }

        public override int Visit(IdentifierExpression expression)
        {
            return 0;
        }

        public override int Visit(MacroExpression expression)
        {
            return 0;
        }

        public override int Visit(NumberExpression expression)
        {
            return 0;
        }

        public override int Visit(PostfixOperatorExpression expression)
        {
            expression.Left.Accept(this);
            return 0;
        }

        public override int Visit(PrefixOperatorExpression expression)
        {
            expression.Right.Accept(this);
            return 0;
        }
        
        public override int Visit(ScriptExpression expression)
        {
            // Same frame as the root function: an outer scope, an inner return scope, LintResult,
            // then the outer close. Here the outer scope is opened with inheritance and closed
            // without discard.
            ScopeBegin(); // global

            int returnHandle = ScopeBegin();
            JumpBegin(returnHandle, @return: true);

            for (int i = 0; i < expression.Expressions.Count; i++)
            {
                expression.Expressions[i].Accept(this);
            }

            JumpEnd(@return: true);

            ScopeEnd();

            LintResult();

            ScopeEnd();

            return 0;
        }

        public override int Visit(StringExpression expression)
        {
            return 0;
        }
        
        public override int Visit(TernaryExpression expression)
        {
            expression.Conditional?.Accept(this);
            
            // Then and Else are alternatives, as in IfExpression; either may be null, leaving the
            // pre-ternary state for that branch.
            ScopeBegin();

            expression.Then?.Accept(this);
            
            ScopeBranch();

            expression.Else?.Accept(this);
            
            ScopeEnd();
            return 0;
        }

        public override int Visit(EndOfScriptExpression expression)
        {
            return 0;
        }
    }
}
