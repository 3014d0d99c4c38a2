// The page half of the bridge: answers MusicKitBridge's calls and forwards
// MusicKit's events, in the message format of shared/bridge-wire.md.
(function () {
  'use strict';

  const webview = window.chrome.webview;
  const post = (message) => webview.postMessage(message);
  const log = (message) => post({ type: 'log', message: String(message) });
  const raise = (name, data) => post({ type: 'event', name: name, data: data });
  const describe = (error) => String((error && (error.message || error.errorCode)) || error);

  let music = null;
  let bound = null;
  let app = null;
  let developerToken = null;

  // MusicKit reports a number; the host reads the lower-case name.
  function stateName(state) {
    return Object.keys(MusicKit.PlaybackStates).find((name) => MusicKit.PlaybackStates[name] === state) || null;
  }

  // A MediaItem as NowPlayingPayload; the ids read as AppleJson.ReadIdentifiers reads them.
  function nowPlaying(item) {
    if (!item) return null;
    const attributes = item.attributes || {};
    const playParams = item.playParams || attributes.playParams || {};
    const isSong = !playParams.kind || playParams.kind === 'song';
    return {
      id: item.id,
      title: item.title || attributes.name || null,
      artistName: item.artistName || attributes.artistName || null,
      catalogId: playParams.catalogId || (isSong && !playParams.isLibrary ? playParams.id : null) || null,
      libraryId: (isSong && playParams.isLibrary ? playParams.id : null) || null
    };
  }

  // Listens to an instance once, however often it is configured.
  function bind(instance) {
    if (bound === instance) return;
    bound = instance;
    instance.addEventListener('playbackStateDidChange', (e) => raise('playbackStateDidChange', { state: stateName(e.state) }));
    instance.addEventListener('nowPlayingItemDidChange', (e) => raise('nowPlayingItemDidChange', { item: nowPlaying(e.item) }));
    instance.addEventListener('queueItemsDidChange', () => raise('queueItemsDidChange', { count: instance.queue.length }));
    instance.addEventListener('authorizationStatusDidChange', () => raise('authorizationStatusDidChange', { isAuthorized: instance.isAuthorized }));
    instance.addEventListener('mediaPlaybackError', (e) => raise('mediaPlaybackError', { message: describe(e) }));
  }

  async function configure(token) {
    developerToken = token;
    music = await MusicKit.configure({ developerToken: token, app: app });
    bind(music);
    log('configured MusicKit ' + MusicKit.version);
    return {
      version: MusicKit.version,
      storefrontId: music.storefrontCountryCode || music.storefrontId || null,
      isAuthorized: music.isAuthorized,
      developerTokenMatches: music.developerToken === undefined ? null : music.developerToken === token
    };
  }

  // Sends the request to the Apple Music API as the signed-in user, and
  // answers with Apple's status and body whatever the status.
  async function api(data) {
    const query = data.query ? '?' + new URLSearchParams(data.query) : '';
    const headers = { Authorization: 'Bearer ' + developerToken };
    if (music.musicUserToken) headers['Music-User-Token'] = music.musicUserToken;
    if (data.body != null) headers['Content-Type'] = 'application/json';
    try {
      const response = await fetch('https://api.music.apple.com' + data.path + query,
        { method: data.method, headers: headers, body: data.body == null ? undefined : data.body });
      const text = await response.text();
      let body = null;
      try { body = text ? JSON.parse(text) : null; } catch (e) { log('api: the answer to ' + data.path + ' is not JSON'); }
      return { status: response.status, body: body, error: null, via: 'fetch' };
    } catch (e) {
      return { status: null, body: null, error: describe(e), via: 'fetch' };
    }
  }

  const calls = {
    configure: (data) => {
      app = { name: data.appName, build: data.appBuild };
      return configure(data.developerToken);
    },
    reconfigure: (data) => configure(data.developerToken),
    authorize: async () => {
      await music.authorize();
      return { isAuthorized: music.isAuthorized };
    },
    unauthorize: async () => {
      await music.unauthorize();
      return { isAuthorized: music.isAuthorized };
    },
    api: api,
    setQueue: async (data) => {
      const queue = await music.setQueue({ songs: data.ids });
      return { count: (queue || music.queue).length };
    },
    play: () => music.play(),
    pause: () => music.pause(),
    stop: () => music.stop(),
    skipToNext: async () => {
      await music.skipToNextItem();
      return { playbackState: stateName(music.playbackState), item: nowPlaying(music.nowPlayingItem) };
    }
  };

  webview.addEventListener('message', async (event) => {
    const message = event.data;
    if (!message || message.type !== 'call') return;
    try {
      const call = calls[message.name];
      if (!call) throw new Error('unknown call ' + message.name);
      const value = await call(message.data || {});
      post({ type: 'result', id: message.id, ok: true, value: value === undefined ? null : value });
    } catch (e) {
      post({ type: 'result', id: message.id, ok: false, error: describe(e) });
    }
  });

  document.addEventListener('musickitloaded', () => raise('musickitloaded', { version: MusicKit.version }));
  window.addEventListener('error', (e) => raise('error', { message: e.message }));
  window.addEventListener('unhandledrejection', (e) => raise('error', { message: describe(e.reason) }));

  window.musicKitHost = { calls: calls };
  log('bridge script loaded');
})();
