/*
 * The three pages the main view can show: dial, contacts and history.
 */
namespace TelephoneSip.UI;

public enum MainPage { Dial, Contacts, History }
