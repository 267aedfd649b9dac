// The task list of Dordetro Cosmos. The tasks live in this browser's localStorage under KEY, so
// they are there again after a reload; the rules that change them are in models.mjs.
import { addTask, toggleTask, removeTask } from './models.mjs';

const KEY = 'orbita.v1';
const form = document.querySelector('#nueva');
const list = document.querySelector('#tareas');
let tasks = JSON.parse(localStorage.getItem(KEY) || '[]');

function update(next) {
  tasks = next;
  localStorage.setItem(KEY, JSON.stringify(tasks));
  render();
}

function render() {
  list.replaceChildren(...tasks.map((task) => {
    const item = document.createElement('li');
    const done = document.createElement('input');
    const title = document.createElement('span');
    const remove = document.createElement('button');
    done.type = 'checkbox';
    done.checked = task.done;
    done.addEventListener('change', () => update(toggleTask(tasks, task.id)));
    title.textContent = task.title;
    remove.textContent = 'Quitar';
    remove.addEventListener('click', () => update(removeTask(tasks, task.id)));
    item.className = task.done ? 'hecha' : '';
    item.append(done, title, remove);
    return item;
  }));
}

form.addEventListener('submit', (event) => {
  event.preventDefault();
  update(addTask(tasks, form.texto.value));
  form.reset();
});
render();
