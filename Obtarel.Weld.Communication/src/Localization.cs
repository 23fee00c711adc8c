using System;
using Obtarel.Async;
using Obtarel.Parsing;

namespace Obtarel.Weld.Communication
{
	/// <summary>
	/// Localized strings for UI.
	/// </summary>
	public class Localization
	{
		/// <summary>
		/// Container class for localized title and message.
		/// </summary>
		public class DialogText
		{
			private readonly string _title;
			private readonly string _message;

			/// <summary>
			/// Gets the title.
			/// </summary>
			/// <value>The title.</value>
			public string Title
			{
				get { return this._title; }
			}

			/// <summary>
			/// Gets the message.
			/// </summary>
			/// <value>The message.</value>
			public string Message
			{
				get { return this._message; }
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="DialogText"/> class.
			/// </summary>
			/// <param name="message">The message.</param>
			/// <param name="title">The title.</param>
			public DialogText(string message, string title)
			{
				this._title = title;
				this._message = message;
			}
		}

		/// <summary>
		/// Gets the procedure result as localized MessageBox text.
		/// </summary>
		/// <param name="type">The procedure type.</param>
		/// <param name="errorInfo">Additional error info.</param>
		/// <returns>Localized strings.</returns>
		public DialogText GetProcedureResult(PRType type, ProcedureError errorInfo = null)
		{
			switch (type)
			{
				case Async.PRType.Cancelled:
					return new DialogText(Resources.OperationCanceled, Resources.OperationCanceledTitle);

				case Async.PRType.Timeout:
					return new DialogText(Resources.OperationTimeout, Resources.OperationTimeoutTitle);

				case Async.PRType.Disposed:
					return new DialogText(Resources.OperationDisposed, Resources.OperationDisposedTitle);

				case Async.PRType.Success:
					return new DialogText(Resources.OperationSuccess, Resources.OperationSuccessTitle);

				case PRType.PortOpeningError:
				case PRType.PortOpeningTimeout:
					return new DialogText(Resources.CouldNotOpenPort, Resources.CouldNotOpenPortTitle);

				default:
					var errorMessage = Resources.UnknownError;
					if (errorInfo != null && errorInfo.ShortMessage != null)
					{
						errorMessage = errorInfo.ShortMessage;
					}

					return new DialogText(errorMessage, Resources.UnknownErrorTitle);
			}
		}

		/// <summary>
		/// Gets the procedure result as localized MessageBox text. This method works for process which
		/// does not specify process error.
		/// </summary>
		/// <param name="type">The procedure type.</param>
		/// <returns>Localized strings.</returns>
		public DialogText GetProcedureResult(PRType type)
		{
			switch (type)
			{
				case Async.PRType.Cancelled:
					return new DialogText(Resources.OperationCanceled, Resources.OperationCanceledTitle);

				case Async.PRType.Timeout:
					return new DialogText(Resources.OperationTimeout, Resources.OperationTimeoutTitle);

				case Async.PRType.Disposed:
					return new DialogText(Resources.OperationDisposed, Resources.OperationDisposedTitle);

				case Async.PRType.Success:
					return new DialogText(Resources.OperationSuccess, Resources.OperationSuccessTitle);

				case PRType.PortOpeningError:
				case PRType.PortOpeningTimeout:
					return new DialogText(Resources.CouldNotOpenPort, Resources.CouldNotOpenPortTitle);

				default:
					return new DialogText(Resources.UnknownError, Resources.UnknownErrorTitle);
			}
		}

		/// <summary>
		/// Gets the parser result as localized text.
		/// </summary>
		/// <param name="parserResult">The parser result.</param>
		/// <returns>Localized string.</returns>
		public DialogText GetParserResult(IParserResult parserResult)
		{
			switch (parserResult.Type)
			{
				case ParserResultType.Success:
					return new DialogText(Resources.ParsedSuccessfully, Resources.ParsedSuccessfullyTitle);

				case ParserResultType.InvalidCrc:
					return new DialogText(Resources.ParsingCrcError.FormatWith(parserResult.Message.ToStringSafe()), Resources.ParsingCrcErrorTitle);

				case ParserResultType.InsufficientData:
					return new DialogText(Resources.NotEnoughData, Resources.NotEnoughDataTitle);

				case ParserResultType.Unsupported:
					return new DialogText(Resources.UnsupportedData, Resources.UnsupportedDataTitle);
			}

			return new DialogText(Resources.ErrorWhileParsing.FormatWith(parserResult.Message.ToStringSafe(), parserResult.Exception.ToStringSafe()), Resources.ErrorWhileParsingTitle);
		}
	}
}
