// INTERIM SKELETON - replaced by the LabUI work (issue 6).
using UnityEngine;
namespace CalroNia
{
    public sealed class LabUI : MonoBehaviour
    {
        public void Initialize(CalroNiaBootstrap app) { }
        public void Notify(string text) { }
        public void SetMenuVisible(bool open) { }
        public void SetActivationBlocked(bool blocked) { }
        public void ShowTab(int index) { }
        public void RefreshPanel() { }
        public void RefreshLanguage() { }
        public void SyncDisplayMode() { }
        public void RefreshRadioIfOpen() { }
        public void RefreshInputIfOpen() { }
        public void RefreshFirmwareIfOpen() { }
        public void RefreshDisplayIfOpen() { }
    }
}
