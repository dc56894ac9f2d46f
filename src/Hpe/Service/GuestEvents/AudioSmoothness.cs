/*
 * Rebases the elapsed game time of audio smoothness records onto the first record this instance
 * sees, and stamps each record with the game session id by changing the message in place.
 */
using Google.Hpe.Utils;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.GuestEvents
{
    internal class AudioSmoothness
    {
        private readonly string _gameSessionId;
        private long _currentSessionStartingTimeStampSec;
        
        internal AudioSmoothness(string gameSessionId)
        {
            _gameSessionId = Require.NotNull(gameSessionId);
        }

        internal void UpdateSmoothnessRecord(GuestLogEvent.Types.MetricsRecorderMessage metricsRecorderMessage)
        {
            AudioHalSmoothnessDetails details = Require.NotNull(metricsRecorderMessage?.RecordDetails?.AudioHalSmoothnessDetails);

            // Zero means no baseline yet. A first record at 1200 s stores 1200 and is rewritten to
            // 0, and a later record at 1260 s becomes 60.
            if (_currentSessionStartingTimeStampSec == 0)
            {
                _currentSessionStartingTimeStampSec = details.ElapsedGametimeSec;
                details.ElapsedGametimeSec = 0;
            }
            else
            {
                details.ElapsedGametimeSec = details.ElapsedGametimeSec - _currentSessionStartingTimeStampSec;
            }

            metricsRecorderMessage.RecordDetails.GameSessionDetails = new GameSessionDetails
            {
                GameSessionId = _gameSessionId,
            };
        }
    }
}
