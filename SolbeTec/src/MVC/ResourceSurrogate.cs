using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Reflection.Emit;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC
{
    /// <summary>
    /// Replaces GMResourceInfo_Model during data-contract serialization with a type built at
    /// runtime, which carries only the members whose values differ from a freshly created default.
    /// </summary>
    public class ResourceSurrogate : IDataContractSurrogate
    {
        private List<PropertyInfo> runtimePropertyInfos = new List<PropertyInfo>();
        private Type dynamicType;
        
        public ResourceSurrogate()
        {
            // The first dynamic type has no members. It stands in until the first real object gets
            // serialized.
            dynamicType = CreateTypeBuilder().CreateType();
        }

        public Type GetDataContractType(Type type)
        {
            // Every type derived from the model maps to the current dynamic type, which is the one
            // built for the last object serialized.
            if (typeof(GMResourceInfo_Model).IsAssignableFrom(type))
            {
                return dynamicType;
            }

            return type;
        }

        // Serialize the instance of GMResourceInfo_Model as a dynamic type holding only the data members that differ from the defaults
        public object GetObjectToSerialize(object obj, Type targetType)
        {            
            if (obj is GMResourceInfo_Model)
            {
                // A new default instance is created for each object serialized, so comparisons
                // always use factory defaults.
                var defaultValues = IDE.ModelManager.CreateObject<GMResourceInfo_Model>("GMResourceInfo");

                Dictionary<string, KeyValuePair<Type, object>> propertyPairs = new Dictionary<string, KeyValuePair<Type, object>>();
                foreach (var propertyInfo in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                    .Where(propertyInfo => Attribute.GetCustomAttribute(propertyInfo, typeof(DataMemberAttribute)) != null).ToList())
                {
                    object value = propertyInfo.GetValue(obj);
                    if (!ResourceHelper.CompareResourcePropertyValue(value, propertyInfo.GetValue(defaultValues)))
                    {
                        // A field with the same name as a property overwrites that property's
                        // entry in the dictionary below.
                        propertyPairs[propertyInfo.Name] = new KeyValuePair<Type, object>( propertyInfo.PropertyType, value);
                    }
                }

                foreach (var fieldInfo in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                    .Where(fieldInfo => Attribute.GetCustomAttribute(fieldInfo, typeof(DataMemberAttribute)) != null).ToList())
                {
                    object value = fieldInfo.GetValue(obj);
                    if (!ResourceHelper.CompareResourcePropertyValue(value, fieldInfo.GetValue(defaultValues)))
                    {
                        propertyPairs[fieldInfo.Name] = new KeyValuePair<Type, object>(fieldInfo.FieldType,value);
                    }
                }

                // A new type is built when the differing member set changes in count, name or
                // type. Matching sets reuse the previous type, which saves a dynamic assembly per
                // call.
                if ( runtimePropertyInfos.Count != propertyPairs.Count || propertyPairs.Where( ( pair ) => PropertyPairExists( pair ) )
                    .Count() !=  propertyPairs.Count)
                {
                    dynamicType = CreateDynamicType(propertyPairs);
                }

                return CreateDynamicObject(dynamicType, propertyPairs); 
            }

            return obj;
        }

        private Type CreateDynamicType(Dictionary<string, KeyValuePair<Type, object>> dictionary)
        {
            TypeBuilder typeBuilder = CreateTypeBuilder();
            typeBuilder.DefineDefaultConstructor(
                MethodAttributes.Public |
                MethodAttributes.SpecialName |
                MethodAttributes.RTSpecialName);

            // Cleared here so that runtimePropertyInfos always describes the type being returned.
            runtimePropertyInfos.Clear();

            foreach (var element in dictionary)
            {
                runtimePropertyInfos.Add(CreateAutoProperty(typeBuilder, element.Key, element.Value.Key));
            }
                        
            return typeBuilder.CreateType();
        }

        private object CreateDynamicObject(Type type, Dictionary<string, KeyValuePair<Type, object>> dictionary)
        {
            object newObj = Activator.CreateInstance(type);

            foreach (var element in dictionary)
            {
                // Properties are looked up by name on the emitted type, so each dictionary key
                // must be a valid, unique member name.
                newObj.GetType().GetProperty(element.Key).SetValue(newObj,element.Value.Value);
            }

            return newObj;
        }

        private TypeBuilder CreateTypeBuilder()
        {
            string typeName = "IDEDynamicType_Surrogate";
            AssemblyName assemblyName = new AssemblyName(typeName);
            // Every call defines a new dynamic assembly that cannot be unloaded, which is why the
            // type-reuse check above matters.
            return AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run).DefineDynamicModule("IDEModule").
                DefineType(typeName, TypeAttributes.Public | TypeAttributes.Class | TypeAttributes.AutoClass | TypeAttributes.BeforeFieldInit);
        }

        private PropertyInfo CreateAutoProperty (TypeBuilder typeBuilder, string propertyName, Type propertyType)
        {
            FieldBuilder fieldBuilder = typeBuilder.DefineField("_" + propertyName, propertyType, FieldAttributes.Private);

            #region Get Set
            // The DataMember attribute added below makes each emitted property part of the data
            // contract.
            PropertyBuilder propertyBuilder = typeBuilder.DefineProperty(propertyName, PropertyAttributes.HasDefault, propertyType, null);
            MethodBuilder getMethodBuilder = typeBuilder.DefineMethod("get_" + propertyName, 
                MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig, 
                propertyType, Type.EmptyTypes);
            ILGenerator getIL = getMethodBuilder.GetILGenerator();
            getIL.Emit(OpCodes.Ldarg_0);
            getIL.Emit(OpCodes.Ldfld, fieldBuilder);
            getIL.Emit(OpCodes.Ret);

            MethodBuilder setMethodBuilder = typeBuilder.DefineMethod("set_" + propertyName, 
                MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig, 
                null, new Type[] { propertyType });

            ILGenerator setIL = setMethodBuilder.GetILGenerator();
            Label modifyProperty = setIL.DefineLabel();
            Label exitSet = setIL.DefineLabel();

            // The labels mark no branch targets, so the setter is a plain store to the backing
            // field followed by a return.
            setIL.MarkLabel(modifyProperty);
            setIL.Emit(OpCodes.Ldarg_0);
            setIL.Emit(OpCodes.Ldarg_1);
            setIL.Emit(OpCodes.Stfld, fieldBuilder);
            setIL.Emit(OpCodes.Nop);

            setIL.MarkLabel(exitSet);
            setIL.Emit(OpCodes.Ret);

            propertyBuilder.SetGetMethod(getMethodBuilder);
            propertyBuilder.SetSetMethod(setMethodBuilder);
            #endregion Get Set

            CustomAttributeBuilder DataMemberAttributeBuilder = new CustomAttributeBuilder(
                typeof(DataMemberAttribute).GetConstructor(Type.EmptyTypes), new object[] { });

            propertyBuilder.SetCustomAttribute(DataMemberAttributeBuilder);
            return propertyBuilder;
        }

        public object GetDeserializedObject(object obj, Type targetType)
        {
            return obj;
        }

        public Type GetReferencedTypeOnImport(string typeName, string typeNamespace, object customData)
        {
            // Null means no existing type is used on import.
            return null;
        }
        
        public System.CodeDom.CodeTypeDeclaration ProcessImportedType(
            System.CodeDom.CodeTypeDeclaration typeDeclaration, System.CodeDom.CodeCompileUnit compileUnit)
        {
            return typeDeclaration;
        }

        public object GetCustomDataToExport(Type clrType, Type dataContractType)
        {
            return null;
        }

        public object GetCustomDataToExport(MemberInfo memberInfo, Type dataContractType)
        {
            return null;
        }

        public void GetKnownCustomDataTypes(System.Collections.ObjectModel.Collection<Type> customDataTypes)
        {
            return;
        }
        
        private bool PropertyPairExists(KeyValuePair<string, KeyValuePair<Type, object>> keyValuePair)
        {
            return ( runtimePropertyInfos.Find( ( propertyInfo ) => ( propertyInfo.Name == keyValuePair.Key && propertyInfo.PropertyType == keyValuePair.Value.Key ) ) != null );
        }
    }
}
