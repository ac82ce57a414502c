/*
 * Defines one exception type per refusal code of the tax server, all deriving from
 * TaxServerException. Message keeps the server's own text, and GetDescription holds a fixed
 * Ukrainian explanation supplied by each subclass. BadHashException also carries the hash the
 * server reports as the head of its document chain.
 */
using System;

namespace ExceptionsLibrary
{
    /// <summary>
    /// A refusal of the tax service's fiscal server. Message is the server's text (callers match
    /// substrings of it); GetDescription is the meaning of the refusal for the user and the log.
    /// </summary>
    public abstract class TaxServerException : Exception
    {
        /// <summary>
        /// The description is set once here and has no setter, so each subclass fixes it through
        /// its constructor.
        /// </summary>
        protected TaxServerException(string message, string description) : base(message)
        {
            GetDescription = description;
        }

        public string GetDescription { get; }
    }

    public class BadHashException : TaxServerException
    {
        /// <summary>Hash of the last document the server accepted (the chain head).</summary>
        public string newHash;

        /// <summary>
        /// lastHash is the X-Last-Hash header value; DFSconnector passes an empty string when the
        /// header is absent.
        /// </summary>
        public BadHashException(string message, string lastHash)
            : base(message, "Хеш попереднього документа не збігається з останнім документом на сервері") => newHash = lastHash;
    }

    public class ErrorVerefyException : TaxServerException
    {
        public ErrorVerefyException(string message) : base(message, "Підпис документа не пройшов перевірку") { }
    }

    public class ErrorTypeException : TaxServerException
    {
        public ErrorTypeException(string message) : base(message, "Невірний тип документа для поточного стану пРРО") { }
    }

    public class ErrorOfflineIdException : TaxServerException
    {
        public ErrorOfflineIdException(string message) : base(message, "Невірний офлайн ідентифікатор документа") { }
    }

    public class ErrorNotOpenShiftException : TaxServerException
    {
        public ErrorNotOpenShiftException(string message) : base(message, "Зміну не відкрито") { }
    }

    public class ErrorNotRegisteredSignerException : TaxServerException
    {
        public ErrorNotRegisteredSignerException(string message) : base(message, "Підписувач не зареєстрований для цього пРРО") { }
    }

    public class ErrorXmlZreportException : TaxServerException
    {
        public ErrorXmlZreportException(string message) : base(message, "Помилка у Z-звіті") { }
    }

    public class ErrorSaveException : TaxServerException
    {
        public ErrorSaveException(string message) : base(message, "Документ не збережено на сервері") { }
    }

    public class ErrorXmlChkException : TaxServerException
    {
        public ErrorXmlChkException(string message) : base(message, "Помилка у реквізитах документа") { }
    }

    public class ErrorCheckException : TaxServerException
    {
        public ErrorCheckException(string message) : base(message, "Документ суперечить стану зміни") { }
    }

    /// <summary>
    /// DFSconnector.Refusal returns this for any code before the first colon that it does not list,
    /// so unrecognised refusals still arrive as a TaxServerException.
    /// </summary>
    public class ErrorUnknownException : TaxServerException
    {
        public ErrorUnknownException(string message) : base(message, "Невідома помилка сервера") { }
    }

    public class ErrorXmlDateException : TaxServerException
    {
        public ErrorXmlDateException(string message) : base(message, "Невірна дата документа") { }
    }

    /// <summary>
    /// Refusal compares the whole code before the colon, so "ErrorXmlDate" and "ErrorXmlZreport"
    /// never land here.
    /// </summary>
    public class ErrorXmlException : TaxServerException
    {
        public ErrorXmlException(string message) : base(message, "Помилка формату XML документа") { }
    }
}
