// Stand-in for Valheim's MusicMan: plays one named track at a time (nothing is heard). Each frame
// UpdateCurrentMusic makes the game's choice (the track named after the local player's biome) and
// UpdateMusic switches to a queued track and, when a clip ends, plays on or stops.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
        public float m_fadeInTime = 3f;
        public bool m_alwaysFadeout;
        public bool m_loop;
        public bool m_resume;
        public bool m_enabled = true;
        public bool m_ambientMusic;
    }

    public static MusicMan instance;

    // The host fills this with the game's tracks.
    public List<NamedMusic> m_music = new List<NamedMusic>();

    private NamedMusic m_currentMusic;
    private NamedMusic m_queuedMusic;
    private AudioClip m_clip;
    private float m_clipTime;
    // Seconds before the game may choose a track again.
    private float m_resetMusicTimer;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        UpdateCurrentMusic(Time.deltaTime);
        UpdateMusic(Time.deltaTime);
    }

    // Stand-in only: what the host's `screen` shows.
    public NamedMusic GetCurrentMusic() => m_currentMusic;

    private void UpdateCurrentMusic(float dt)
    {
        if (m_resetMusicTimer > 0f)
        {
            m_resetMusicTimer -= dt;
            return;
        }
        NamedMusic music = GetEnvironmentMusic();
        if (music != null && music != m_currentMusic && music != m_queuedMusic) StartMusic(music);
    }

    private NamedMusic GetEnvironmentMusic()
    {
        if (!Player.m_localPlayer || WorldGenerator.instance == null) return null;
        string biome = WorldGenerator.instance.GetBiome(Player.m_localPlayer.transform.position).ToString().ToLowerInvariant();
        return m_music.FirstOrDefault(music => music.m_enabled && music.m_name == biome && music.m_clips.Length > 0);
    }

    private void StartMusic(NamedMusic music) => m_queuedMusic = music;

    private void StopMusic()
    {
        m_queuedMusic = null;
        m_currentMusic = null;
    }

    private void UpdateMusic(float dt)
    {
        if (m_queuedMusic != null)
        {
            m_currentMusic = m_queuedMusic;
            m_queuedMusic = null;
            PlayClip();
        }
        if (m_currentMusic == null) return;
        m_clipTime += dt;
        if (m_clipTime < m_clip.length) return;
        // A looping track plays on when music is continuous; otherwise the music stops and the
        // game waits before it chooses again.
        if (m_currentMusic.m_loop && Settings.ContinousMusic)
        {
            PlayClip();
            return;
        }
        m_currentMusic = null;
        m_resetMusicTimer = 30f;
    }

    private void PlayClip()
    {
        m_clip = m_currentMusic.m_clips[UnityEngine.Random.Range(0, m_currentMusic.m_clips.Length)];
        m_clipTime = 0f;
    }
}
