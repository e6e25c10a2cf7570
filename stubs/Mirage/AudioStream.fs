// Stand-in for the Mirage mod's audio stream component (Mirage plays recorded player voices
// through mimicking enemies); the mod is not available here. Loaded only with --mods.
// F#, because the component is a type AudioStream nested in a type AudioStream, which C# can't declare.
namespace Mirage.Unity

open System
open UnityEngine

type AudioStreamTag =
    | AudioStartEvent = 0
    | AudioReceivedEvent = 1

type AudioStartEvent(frequency: int) =
    member _.frequency = frequency

type Samples(data: float32[], length: int) =
    member _.data = data
    member _.length = length

type AudioReceivedEvent(samples: Samples, sampleIndex: int) =
    member _.samples = samples
    member _.sampleIndex = sampleIndex

type AudioStreamEvent(tag: AudioStreamTag, start: AudioStartEvent, received: AudioReceivedEvent) =
    member _.Tag = tag
    member _.audioStartEvent = start
    member _.audioReceivedEvent = received

module AudioStream =
    /// Streams a voice on an enemy: a start event with the frequency, then blocks of samples.
    [<AllowNullLiteral>]
    type AudioStream() =
        inherit MonoBehaviour()
        let streamed = Event<EventHandler<AudioStreamEvent>, AudioStreamEvent>()
        let mutable sent = 0

        [<CLIEvent>]
        member _.OnAudioStream = streamed.Publish

        /// Starts a new stream at the given sample rate.
        member this.StartStream(frequency: int) =
            sent <- 0
            streamed.Trigger(this, AudioStreamEvent(AudioStreamTag.AudioStartEvent, AudioStartEvent(frequency), null))

        /// Sends the next block of samples, numbered from the start of the stream.
        member this.Send(samples: float32[]) =
            streamed.Trigger(this, AudioStreamEvent(AudioStreamTag.AudioReceivedEvent, null, AudioReceivedEvent(Samples(samples, samples.Length), sent)))
            sent <- sent + samples.Length
