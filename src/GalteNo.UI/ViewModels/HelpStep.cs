/*
 * Immutable help step pairing a title and body with a target; instances compare by value.
 */
using System.Windows.Controls;
using GalteNo.AppServices;
using GalteNo.UI.Services;
using GalteNo.Infrastructure;

namespace GalteNo.UI.ViewModels;

public sealed record HelpStep(string Title, string Body, HelpTarget Target);
