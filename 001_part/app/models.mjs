// Task rules of the list, free of the DOM: each returns a new list and leaves the old one as it was.

// Adds a task with the trimmed text and the next free id; empty text leaves the list unchanged.
export function addTask(tasks, text) {
  const title = String(text).trim();
  if (!title) return tasks;
  const id = tasks.reduce((max, task) => Math.max(max, task.id), 0) + 1;
  return [...tasks, { id, title, done: false }];
}

export function toggleTask(tasks, id) {
  return tasks.map((task) => (task.id === id ? { ...task, done: !task.done } : task));
}

export function removeTask(tasks, id) {
  return tasks.filter((task) => task.id !== id);
}
