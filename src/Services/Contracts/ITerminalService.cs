/*
 * Serves each terminal operation in two forms: a string form that takes the JSON payload along
 * with the calling plugin's name, module id and terminal id and returns JSON, and a typed request
 * and response form. GetTerminals and SetBatchTerminalStatus come only in the string form.
 * EmergencySetBatchTerminalStatus takes no input at all. The service is disposable, so its owner
 * disposes it when done.
 */
using System;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Requests;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Serves the terminal external operations: status, switching, order history and the terminal
    /// list. The string overloads take and return JSON.
    /// </summary>
    internal interface ITerminalService : IDisposable
    {
        string GetTerminalStatus((string PayloadJson, string Plugin, int PluginModuleId, Guid TerminalId) context);

        TerminalStatusResponse GetTerminalStatus(TerminalStatusRequest request);

        string ChangeTerminalStatus((string PayloadJson, string Plugin, int PluginModuleId, Guid TerminalId) context);

        SetTerminalStatusResponse ChangeTerminalStatus(SetTerminalStatusRequest request);

        string GetTerminalOrdersHistory((string PayloadJson, string Plugin, int PluginModuleId, Guid TerminalId) context);

        GetTerminalOrdersHistoryResponse GetTerminalOrdersHistory(GetTerminalOrdersHistoryRequest request);

        string GetTerminals((string PayloadJson, string Plugin, int PluginModuleId, Guid TerminalId) context);

        string SetBatchTerminalStatus((string PayloadJson, string Plugin, int PluginModuleId, Guid TerminalId) context);

        void EmergencySetBatchTerminalStatus();
    }
}
