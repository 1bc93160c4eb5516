/*
 * Finds lint rule visitors by reflection once, when the class is first used, then builds a fresh
 * set of them for each ResourceContext. Each concrete ContextualVisitor subclass in this assembly
 * that carries GmlVisitorAttribute gets a compiled constructor delegate, so later instances are
 * created without reflective invocation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace DalroMex.Feather.GML.Parser.Visitors
{
    /// <summary>
    /// Marker attribute: only classes carrying it are picked up by VisitorsCache.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GmlVisitorAttribute : Attribute { }

    internal static class VisitorsCache
    {
        private static readonly IReadOnlyList<Func<ResourceContext, ContextualVisitor>> LintRuleTypes;

        static VisitorsCache()
        {
            Type[] ctorTypes = new Type[] { typeof(ResourceContext) };
            Type contextualVisitor = typeof(ContextualVisitor);
            List<Func<ResourceContext, ContextualVisitor>> ctors = new List<Func<ResourceContext, ContextualVisitor>>();
            foreach (Type type in typeof(VisitorsCache).Assembly.GetTypes())
            {
                if (!contextualVisitor.IsAssignableFrom(type) || type.IsAbstract)
                    continue;
                if (type.GetCustomAttribute<GmlVisitorAttribute>() == null)
                    continue;
                // GetConstructor with a type array finds a public instance constructor taking
                // ResourceContext; a marked type without one makes the whole static constructor
                // throw.
                ConstructorInfo ctorInfo = type.GetConstructor(ctorTypes);
                if (ctorInfo == null)
                    throw new InvalidOperationException("Unable to find suitable ctor for lint rule visitor '" + type.FullName + "'.");
                
                // Builds and compiles the delegate context => new T(context) once per type;
                // Expression here is the expression-tree type.
                ParameterExpression contextParameter = Expression.Parameter(typeof(ResourceContext));
                var ctorExpr = Expression.Lambda<Func<ResourceContext, ContextualVisitor>>(
                    Expression.New(ctorInfo, contextParameter), contextParameter);
                ctors.Add(ctorExpr.Compile());
            }

            LintRuleTypes = ctors;
        }

        public static IReadOnlyList<ContextualVisitor> YieldVisitorsFor(ResourceContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Each call creates new instances in discovery order, so per-instance fields start
            // fresh for every context.
            ContextualVisitor[] visitors = new ContextualVisitor[LintRuleTypes.Count];
            for (int i = 0; i < LintRuleTypes.Count; i++)
            {
                visitors[i] = LintRuleTypes[i](context);
            }

            return visitors;
        }
    }
}
