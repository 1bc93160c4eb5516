using System;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using SolbeTec;
using SolbeTec.Resources;

namespace DalroMex.Feather.Utility
{
	/// <summary>
	/// Events and variables of objects, as the linter's rules and quick fixes reach them.
	/// </summary>
	public static class ObjectUtility
	{
		/// <summary>
		/// The event that event_perform(type, number) names: the type as an ev_ constant (ev_step, ev_draw, ...)
		/// or a number, the number as a number. Null when either can't be told from the code.
		/// </summary>
		public static GMEvent EventFromExpressions(Expression type, Expression number)
		{
			int? eventType = null;
			if (type.EvaluateNumber() is double typeNum)
				eventType = (int)typeNum;
			else if (type is IdentifierExpression ident && ident.Token.Value is string name && name.StartsWith("ev_")
				&& Enum.TryParse(name.Substring(3), true, out eEventType parsed))
				eventType = (int)parsed;

			double? eventNum = number.EvaluateNumber();
			if (eventType == null || eventNum == null)
				return null;
			return new GMEvent { eventType = eventType.Value, eventNum = (int)eventNum.Value };
		}

		/// <summary>
		/// Adds the event to the object of the context (an object's or one of its events'); null when it already has it.
		/// </summary>
		public static GMEvent CreateEvent(ResourceContext context, int eventType, int eventNum)
		{
			GMObject obj = context.Container as GMObject ?? context.Container?.parent as GMObject;
			return obj?.adapter<GMObjectAdapter>().AddNewEvent(eventType, eventNum, null, null);
		}

		/// <summary>
		/// Adds a variable definition of that name to the object.
		/// </summary>
		public static GMObjectProperty AddNewProperty(GMObject obj, string name)
		{
			GMObjectProperty property = obj.adapter<GMObjectAdapter>().AddNewProperty();
			if (property != null)
				property.name = name;
			return property;
		}
	}
}
