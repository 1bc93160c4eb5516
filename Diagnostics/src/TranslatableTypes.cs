/*
 * Defines two value-like types that describe translation functions.
 * TranslationFunctionParametersInfo is a two-case enumeration whose cases are shared instances
 * told apart only by an integer tag, 0 without context and 1 with context; its equality, hashing
 * and ordering all reduce to that tag. TranslationFunctionInfo pairs a carrier YYType with two
 * such descriptors and compares, hashes and equates them field by field, handing the YYType part
 * to F#'s generic comparison and equality helpers. Both types implement the generic, non-generic
 * and structural interfaces, so they work with F# structural equality and comparison, including as
 * set and map elements.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Core;

  public static class TranslatableTypes
  {
      /// <summary>
      /// Equality goes by tag, not by reference, so an instance built separately through the
      /// internal constructor with the same tag still equals the matching shared instance.
      /// </summary>
      [Serializable]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public sealed class TranslationFunctionParametersInfo : IEquatable<TranslationFunctionParametersInfo>, System.Collections.IStructuralEquatable, IComparable<TranslationFunctionParametersInfo>, IComparable, System.Collections.IStructuralComparable
      {
        /// <summary>
        /// Holds 0 for the without-context case and 1 for the with-context case; the two Is
        /// properties below test exactly these values.
        /// </summary>
        public int Tag
        {
          get
          {
            return this._tag;
          }
        }

        public bool IsTranslationFunctionWithoutContext
        {
          get
          {
            return this.Tag == 0;
          }
        }

        public bool IsTranslationFunctionWithContext
        {
          get
          {
            return this.Tag == 1;
          }
        }

        /// <summary>
        /// Internal, so outside code gets instances only from the two static properties; the
        /// constructor itself accepts any integer, not just 0 and 1.
        /// </summary>
        internal TranslationFunctionParametersInfo(int _tag)
        {
          this._tag = _tag;
        }

        public static TranslationFunctionParametersInfo TranslationFunctionWithoutContext
        {
          get
          {
            return TranslationFunctionParametersInfo._unique_TranslationFunctionWithoutContext;
          }
        }

        public static TranslationFunctionParametersInfo TranslationFunctionWithContext
        {
          get
          {
            return TranslationFunctionParametersInfo._unique_TranslationFunctionWithContext;
          }
        }

        /// <summary>
        /// Backs the DebuggerDisplay attribute, producing the debugger text with F#'s %A structured
        /// formatting.
        /// </summary>
        internal object __DebugDisplay()
        {
          return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<TranslationFunctionParametersInfo, string>>( new PrintfFormat<FSharpFunc<TranslationFunctionParametersInfo, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
        }

        /// <summary>
        /// Uses the same %A structured formatting as the debugger text, through F#'s printf
        /// machinery.
        /// </summary>
        public override sealed string ToString()
        {
          return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<TranslationFunctionParametersInfo, string>>( new PrintfFormat<FSharpFunc<TranslationFunctionParametersInfo, string>, Unit, string, string, TranslationFunctionParametersInfo>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Orders by tag difference, so WithoutContext sorts before WithContext: comparing them
        /// gives 0 - 1 = -1. A null argument counts as smaller than any instance, and two nulls
        /// compare equal.
        /// </summary>
        public int CompareTo(TranslationFunctionParametersInfo obj)
        {
          if (this != null)
          {
            if (obj != null)
            {
              int order = this._tag;
              int otherTag = obj._tag;
              order = order - otherTag;
              if (order == 0)
              {
                return 0;
              }

              return order;
            }

            return 1;
          }

          if (obj != null)
          {
            return -1;
          }

          return 0;
        }

        /// <summary>
        /// Casts its argument, so a non-null object of another type throws InvalidCastException,
        /// while null reaches the null branch and yields 1.
        /// </summary>
        public int CompareTo(object obj)
        {
          return  this.CompareTo((TranslationFunctionParametersInfo)obj);
        }

        /// <summary>
        /// The comparer is never consulted because only the integer tag is compared; otherwise the
        /// same rules as the typed overload apply, including the throwing cast.
        /// </summary>
        public int CompareTo(object obj, System.Collections.IComparer comp)
        {
          TranslationFunctionParametersInfo translationFunctionParametersInfo = (TranslationFunctionParametersInfo)obj;
          if (this != null)
          {
            if (translationFunctionParametersInfo != null)
            {
              int order = this._tag;
              int otherTag = translationFunctionParametersInfo._tag;
              order = order - otherTag;
              if (order == 0)
              {
                return 0;
              }

              return order;
            }

            return 1;
          }

          if (translationFunctionParametersInfo != null)
          {
            return -1;
          }

          return 0;
        }

        /// <summary>
        /// Hashes through the comparer overload, which returns the tag itself, 0 or 1. This matches
        /// tag-based equality.
        /// </summary>
        public sealed override int GetHashCode()
        {
          return  this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        public int GetHashCode(System.Collections.IEqualityComparer comp)
        {
          if (this != null)
          {
            return this._tag;
          }

          return 0;
        }

        /// <summary>
        /// Returns false for null or for an object of another type before delegating to the typed
        /// overload.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
          TranslationFunctionParametersInfo translationFunctionParametersInfo = obj as TranslationFunctionParametersInfo;
          if (translationFunctionParametersInfo != null)
          {
            return this.Equals(translationFunctionParametersInfo);
          }

          return false;
        }

        /// <summary>
        /// Ignores the comparer: two instances are equal exactly when their tags match, and an
        /// object of another type is never equal.
        /// </summary>
        public bool Equals(object obj, System.Collections.IEqualityComparer comp)
        {
          if (this != null)
          {
            TranslationFunctionParametersInfo translationFunctionParametersInfo = obj as TranslationFunctionParametersInfo;
            if (translationFunctionParametersInfo != null)
            {
              int thisTag = this._tag;
              int otherTag = translationFunctionParametersInfo._tag;
              return thisTag == otherTag;
            }

            return false;
          }

          return !(obj != null);
        }

        public bool Equals(TranslationFunctionParametersInfo obj)
        {
          if (this != null)
          {
            if (obj != null)
            {
              int thisTag = this._tag;
              int otherTag = obj._tag;
              return thisTag == otherTag;
            }

            return false;
          }

          return !(obj != null);
        }

        /// <summary>
        /// Shared instances handed out by the static properties. Their tags, 0 and 1, are what the
        /// Is properties and all comparisons test.
        /// </summary>
        internal static readonly TranslationFunctionParametersInfo _unique_TranslationFunctionWithoutContext = new TranslationFunctionParametersInfo(0);

        internal static readonly TranslationFunctionParametersInfo _unique_TranslationFunctionWithContext = new TranslationFunctionParametersInfo(1);

        internal readonly int _tag;
      }

      /// <summary>
      /// The constructor stores its arguments as given. A null descriptor can make comparison,
      /// hashing or equality throw once they reach it, because those members call methods on the
      /// descriptors.
      /// </summary>
      [Serializable]
      public sealed class TranslationFunctionInfo : IEquatable<TranslationFunctionInfo>, System.Collections.IStructuralEquatable, IComparable<TranslationFunctionInfo>, IComparable, System.Collections.IStructuralComparable
      {
        public YYTypeModule.YYType CarrierType
        {
          get
          {
            return this.carrierType;
          }
        }

        /// <summary>
        /// Despite its name this is a plain property: it returns the descriptor passed as the
        /// constructor's second argument.
        /// </summary>
        public TranslationFunctionParametersInfo GetTranslationFunctionParameters
        {
          get
          {
            return this.translationParameters;
          }
        }

        public TranslationFunctionParametersInfo ConversionConstructorParameters
        {
          get
          {
            return this.conversionParameters;
          }
        }

        public TranslationFunctionInfo(YYTypeModule.YYType carrierType, TranslationFunctionParametersInfo getTranslationFunctionParameters, TranslationFunctionParametersInfo conversionConstructorParameters)
        {
          this.carrierType = carrierType;
          this.translationParameters = getTranslationFunctionParameters;
          this.conversionParameters = conversionConstructorParameters;
        }

        public override sealed string ToString()
        {
          return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<TranslationFunctionInfo, string>>( new PrintfFormat<FSharpFunc<TranslationFunctionInfo, string>, Unit, string, string, TranslationFunctionInfo>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Lexicographic: the carrier types decide unless they are equal, then the translation
        /// descriptors, then the conversion descriptors. Each descriptor step returns a tag
        /// difference, so with equal carriers, WithContext against WithoutContext in the
        /// translation slot yields 1 whatever the conversion slots hold. All three steps use F#'s
        /// GenericComparer.
        /// </summary>
        public int CompareTo(TranslationFunctionInfo obj)
        {
          if (this != null)
          {
            if (obj != null)
            {
              int order = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<YYTypeModule.YYType>(LanguagePrimitives.GenericComparer, this.carrierType, obj.carrierType);
              if (order < 0)
              {
                return order;
              }

              if (order > 0)
              {
                return order;
              }

              order =  this.translationParameters.CompareTo((object)obj.translationParameters, LanguagePrimitives.GenericComparer);
              if (order < 0)
              {
                return order;
              }

              if (order > 0)
              {
                return order;
              }

              return  this.conversionParameters.CompareTo((object)obj.conversionParameters, LanguagePrimitives.GenericComparer);
            }

            return 1;
          }

          if (obj != null)
          {
            return -1;
          }

          return 0;
        }

        /// <summary>
        /// Casts, so an object of another type throws InvalidCastException instead of ordering.
        /// </summary>
        public int CompareTo(object obj)
        {
          return  this.CompareTo((TranslationFunctionInfo)obj);
        }

        /// <summary>
        /// Same order as the typed overload, but it passes the supplied comparer into the
        /// carrier-type and descriptor comparisons, so an enclosing structural comparison decides
        /// how YYType values are compared.
        /// </summary>
        public int CompareTo(object obj, System.Collections.IComparer comp)
        {
          TranslationFunctionInfo translationFunctionInfo = (TranslationFunctionInfo)obj;
          if (this != null)
          {
            if (translationFunctionInfo != null)
            {
              int carrierOrder = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<YYTypeModule.YYType>(comp, this.carrierType, translationFunctionInfo.carrierType);
              if (carrierOrder < 0)
              {
                return carrierOrder;
              }

              if (carrierOrder > 0)
              {
                return carrierOrder;
              }

              int parametersOrder =  this.translationParameters.CompareTo((object)translationFunctionInfo.translationParameters, comp);
              if (parametersOrder < 0)
              {
                return parametersOrder;
              }

              if (parametersOrder > 0)
              {
                return parametersOrder;
              }

              return  this.conversionParameters.CompareTo((object)translationFunctionInfo.conversionParameters, comp);
            }

            return 1;
          }

          if (translationFunctionInfo != null)
          {
            return -1;
          }

          return 0;
        }

        /// <summary>
        /// Delegates with F#'s GenericEqualityComparer, keeping the plain hash consistent with the
        /// structural one.
        /// </summary>
        public sealed override int GetHashCode()
        {
          return  this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Folds the fields in the order conversion, translation, carrier, starting from 0. Each
        /// step adds the field's hash to (hash &lt;&lt; 6) + (hash &gt;&gt; 2) and then adds
        /// -1640531527. With a WithoutContext conversion descriptor (hash 0), the first step gives
        /// -1640531527. Because earlier values get shifted, the order matters: swapping a 0 and a 1
        /// between the two descriptors changes the result.
        /// </summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp)
        {
          if (this != null)
          {
            int hash = 0;
            hash = -1640531527 + (this.conversionParameters.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (this.translationParameters.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<YYTypeModule.YYType>(comp, this.carrierType) + ((hash << 6) + (hash >> 2)));
            return hash;
          }

          return 0;
        }

        /// <summary>
        /// Returns false for null or for another type, otherwise delegates to the typed overload.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
          TranslationFunctionInfo translationFunctionInfo = obj as TranslationFunctionInfo;
          if (translationFunctionInfo != null)
          {
            return this.Equals(translationFunctionInfo);
          }

          return false;
        }

        /// <summary>
        /// Stops at the first unequal field. Carrier types are compared through the supplied
        /// comparer; the descriptors ignore it and compare by tag.
        /// </summary>
        public bool Equals(object obj, System.Collections.IEqualityComparer comp)
        {
          if (this != null)
          {
            TranslationFunctionInfo translationFunctionInfo = obj as TranslationFunctionInfo;
            if (translationFunctionInfo != null)
            {
              if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<YYTypeModule.YYType>(comp, this.carrierType, translationFunctionInfo.carrierType))
              {
                if (this.translationParameters.Equals((object)translationFunctionInfo.translationParameters, comp))
                {
                  return this.conversionParameters.Equals((object)translationFunctionInfo.conversionParameters, comp);
                }

                return false;
              }

              return false;
            }

            return false;
          }

          return !(obj != null);
        }

        /// <summary>
        /// Compares the carrier type with F#'s equivalence-relation equality, the semantics of the
        /// = operator, then the two descriptors by tag, stopping at the first mismatch.
        /// </summary>
        public bool Equals(TranslationFunctionInfo obj)
        {
          if (this != null)
          {
            if (obj != null)
            {
              if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<YYTypeModule.YYType>(this.carrierType, obj.carrierType))
              {
                if (this.translationParameters.Equals(obj.translationParameters))
                {
                  return this.conversionParameters.Equals(obj.conversionParameters);
                }

                return false;
              }

              return false;
            }

            return false;
          }

          return !(obj != null);
        }

        /// <summary>
        /// Backing fields read by the properties and by every comparison, hashing and equality
        /// member of this type.
        /// </summary>
        internal YYTypeModule.YYType carrierType;

        internal TranslationFunctionParametersInfo translationParameters;

        internal TranslationFunctionParametersInfo conversionParameters;
      }
  }
