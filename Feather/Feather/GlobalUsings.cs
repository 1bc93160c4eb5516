// Attributes of the JetBrains.Annotations package (NotNull, CanBeNull) used by the linter's files.
global using JetBrains.Annotations;
