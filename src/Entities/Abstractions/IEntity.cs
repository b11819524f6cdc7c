/*
 * Contract for records with identity, naming, audit and status fields, all settable, plus a
 * read-only Text.
 */
using System;

namespace Melnoren.Entities.Abstractions
{
    public interface IEntity
    {
        string? Id { get; set; }
        string? Code { get; set; }
        string? Name { get; set; }
        string? Description { get; set; }
        string? CreatedBy { get; set; }
        string? LastModifiedBy { get; set; }
        /// <summary>
        /// The two dates are non-nullable, unlike the settable string members.
        /// </summary>
        DateTime CreatedDate { get; set; }
        DateTime LastModified { get; set; }
        string? Status { get; set; }

        string Text { get; }
    }
}
