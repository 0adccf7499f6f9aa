using System;
using System.Text;
using LordaRo.Control;

namespace ControlProtocol2
{
    internal sealed class InvalidResponseException : Exception
    {
        private readonly RejectionLayer layer;

        public InvalidResponseException(RejectionLayer layer) : base("invalid_response")
        {
            this.layer = layer;
        }

        internal RejectionLayer Layer
        {
            get { return layer; }
        }
    }

    internal sealed record DecodingResult(
        ControlRequest? Request,
        ResponseCode Code,
        string? EchoId,
        RejectionLayer Layer)
    {
        /// <summary>
        /// Settable, so a decoder can name the layer after a second, schema-only pass.
        /// </summary>
        public RejectionLayer Layer { get; set; } = Layer;

        /// <summary>The same result as a rejection: a copy without a request.</summary>
        public DecodingResult ToRejection()
        {
            return this with { Request = null };
        }

        public bool Ok
        {
            // Success depends only on Request being present; Code is not consulted.
            get { return Request is not null; }
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            // The label is "RequestDecoding", not the record's type name.
            builder.Append("RequestDecoding");
            builder.Append(" { ");
            // PrintMembers returns true only when it wrote members, so the separating space is
            // added just then.
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }
    }
}
