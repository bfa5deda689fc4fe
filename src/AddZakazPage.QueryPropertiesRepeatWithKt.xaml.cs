/*
 * Declares part of a MAUI page that Shell navigation fills from the "id" and "b2bdraft" query
 * parameters, and nests a private sealed class.
 */
using System.Text.Json;
using System.Net.Http;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using BusinessLogic;
using BusinessLogic.Models;
using BrireLor.Services;

namespace BrireLor
{
    [QueryProperty(nameof(OrderIdParameter), "id")]
    [QueryProperty(nameof(B2BDraftParameter), "b2bdraft")]
    public partial class AddZakazPage : ContentPage
    {
        private sealed partial class kt
        {
            /// <summary>
            /// Takes no arguments and runs no code, so construction leaves every field at its
            /// default.
            /// </summary>
            public kt()
            {
            }
        }
    }
}
