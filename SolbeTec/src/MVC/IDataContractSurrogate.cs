using System;
using System.Collections.ObjectModel;
using System.Reflection;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Lets a data contract serialiser swap a type, or the object written for it, for another
	/// while writing and reading, and pass custom data through export and import.
	/// </summary>
	public interface IDataContractSurrogate
	{
		Type GetDataContractType(Type _type);
		object GetObjectToSerialize(object _obj, Type _targetType);
		object GetDeserializedObject(object _obj, Type _targetType);
		Type GetReferencedTypeOnImport(string _typeName, string _typeNamespace, object _customData);
		System.CodeDom.CodeTypeDeclaration ProcessImportedType(System.CodeDom.CodeTypeDeclaration _typeDeclaration, System.CodeDom.CodeCompileUnit _compileUnit);
		object GetCustomDataToExport(Type _clrType, Type _dataContractType);
		object GetCustomDataToExport(MemberInfo _memberInfo, Type _dataContractType);
		void GetKnownCustomDataTypes(Collection<Type> _customDataTypes);
	}
}
