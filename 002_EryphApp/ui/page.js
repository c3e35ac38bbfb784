// Shared script of the browser pages: talks to the app through the "bridge" host object.
const bridge = chrome.webview.hostObjects.bridge;

async function pageChanged() {
    const info = await bridge.GetPageInfo();
    await bridge.PageLoaded(await info.Instance);
}

async function pageStateChanged() {
    const state = await bridge.GetPageState();
    render(await state.HasState ? JSON.parse(await state.Json) : null);
}

function render(state) {
    const list = document.getElementById('items');
    list.replaceChildren();
    for (const catlet of state?.catlets ?? []) {
        const button = document.createElement('button');
        button.textContent = `${catlet.name} (${catlet.status})`;
        button.dataset.command = 'edit';
        button.dataset.data = catlet.id;
        list.append(button);
    }
    document.getElementById('state').textContent = state ? JSON.stringify(state, null, 2) : '';
}

chrome.webview.addEventListener('message', event => {
    if (event.data === 'pageChanged') pageChanged();
    else if (event.data === 'pageStateChanged') pageStateChanged();
});

document.addEventListener('click', event => {
    const button = event.target.closest('[data-command]');
    if (button) bridge.SendCommand(button.dataset.command, button.dataset.data ?? '');
});
