/*
 * Contract for view-model items: a Guid identity, a nullable order and a Tag holding any object.
 */
using System;

namespace CyraDex.ViewModel.Contracts
{
    public interface IViewModelEntity
    {
        Guid Id { get; set; }
        long? Order { get; set; }
        object Tag { get; set; }
    }
}
