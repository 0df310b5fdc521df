using System.Collections.Generic;
namespace ViewerControl.Contracts { public interface IPlayerTargetProvider { IList<PlayerTarget> GetConnectedPlayers(); } }
