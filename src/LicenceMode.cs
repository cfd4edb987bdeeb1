/*
 * Declares, as one enum, the licence states the app can report, including trial, full and shop
 * states.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Security.Cryptography.Core;

namespace VelocityPDF;

public enum LicenceMode { Unpackaged, Checking, Full, Trial, TrialEnded, Unknown, ShopTrial, ShopTrialEnded, ShopLicensed, ShopLocked }
