using System.Collections.Generic;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule.Compiler
{
    /// <summary>
    /// A function of one of the project's extensions, as the linter sees it: its argument types
    /// (1 = string, 2 = real in the extension file; any for functions of the runner interface),
    /// its return type and the documentation written for it.
    /// </summary>
    public sealed class GMExtensionFunctionContext
    {
        public GMExtensionFunction Function { get; }
        public IReadOnlyList<GmlCompositeType> Parameters { get; }
        public GmlType ReturnType { get; }
        public JsDoc Documentation { get; }
        public bool IsVarArg => Function.argCount < 0;
        public bool IsPure => Documentation?.Pure ?? false;

        public GMExtensionFunctionContext(GMExtensionFunction function, FeatherProject project, bool usesRunnerInterface)
        {
            this.Function = function;
            this.Documentation = string.IsNullOrWhiteSpace(function.documentation) ? null : JsDocParser.Parse(function.documentation, project);

            var parameters = new List<GmlCompositeType>();
            if (function.args != null)
            {
                foreach (int kind in function.args)
                {
                    parameters.Add(usesRunnerInterface ? eGmlType.Any : KindToType(kind));
                }
            }
            this.Parameters = parameters;

            var documented = this.Documentation?.ReturnType.Type.AsSingleOrDefault(eGmlType.Any);
            this.ReturnType = documented != null && documented != eGmlType.Unset ? documented
                : usesRunnerInterface ? eGmlType.Any : KindToType(function.returnType);
        }

        private static GmlType KindToType(int kind)
        {
            return kind switch
            {
                1 => eGmlType.String,
                2 => eGmlType.Real,
                _ => eGmlType.Any,
            };
        }
    }
}
